// Stand-in for the maker's core library (namespaces Taldalix.Core.dotnet,
// Taldalix.Core.Infrastructure and Spbex.Core.Infrastructure): only the members this library calls.
using Spbex.Core.Infrastructure;
using System.Collections.Generic;

namespace Taldalix.Core.dotnet
{
    /// <summary>
    /// Marks a type that is left out of the type list of an RPC value.
    /// </summary>
    public interface IMarkerExcludeFromRpcType
    {
    }
}

namespace Taldalix.Core.Infrastructure
{
    public interface IScopeContextAccessor
    {
        IScopeContext ScopeContext { get; }
    }
}

namespace Spbex.Core.Infrastructure
{
    public interface IScopeContext
    {
        string ApplicationIdentity { get; }
        IScopeConfiguration Configuraton { get; }
    }

    public interface IScopeConfiguration
    {
        /// <summary>
        /// The key and value pairs a scope starts with.
        /// </summary>
        IDictionary<string, object> GetConfiguratonInitialData();
    }
}
