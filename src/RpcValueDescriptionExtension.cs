/*
 * Converts values to and from RpcValueDescription, the form in which RPC arguments and results
 * travel: the value's JSON plus, optionally, the names of its interfaces and classes.
 * ToRpcValueDescription serializes the value and takes the names from GetTypeHierarchy.
 * FromRpcValueDescription picks, from those names, a type that fits the declared type. It binds
 * that type's interfaces on the shared JsonConvert.DefaultSettings and then deserializes. Both
 * static caches are shared by all threads and are never emptied.
 */
using Newtonsoft.Json;
using Taldalix.Core.dotnet;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace RabbitMQ.Core
{
    public class RpcValueDescription
    {
        public string ValueJson { get; set; }
        public string[] Types { get; set; }
    }


    public static class RpcValueDescriptionExtension
    {
        /// <summary>
        /// For a Data instance with strongTypeNames false, the hierarchy is IData, Data, object;
        /// object is dropped, so Types is ["...IData", "...Data"]. A null value is described from
        /// typeof(object), which gives an empty array, not null. Types is null only when
        /// includeTypeDescription is false.
        /// </summary>
        public static RpcValueDescription ToRpcValueDescription(this object value, bool strongTypeNames, bool includeTypeDescription)
        {
            string[] types = null;
            var valueJson = JsonConvert.SerializeObject(value);
            if (includeTypeDescription)
            {
                // A class that implements IMarkerExcludeFromRpcType is left out, but its base
                // classes are still listed. For MarkedData, Data stays and MarkedData goes.
                types = GetTypeHierarchy(value == null ? typeof(object) : value.GetType())
                    .Where(t => t.GetInterfaces().All(i => i != typeof(IMarkerExcludeFromRpcType)))
                    .Where(t => t != typeof(object))
                    .Where(t => t != typeof(void))
                    .Select(t => strongTypeNames ? t.AssemblyQualifiedName : t.ToString())
                    .ToArray();
            }
            else
            {
                types = null;
            }

            return new RpcValueDescription() { Types = types, ValueJson = valueJson };
        }

        /// <summary>
        /// Holds the types already bound on the shared settings, so BindInterface is not repeated
        /// for them on later reads.
        /// </summary>
        static ConcurrentDictionary<Type, bool> bindInterfaceCache = new ConcurrentDictionary<Type, bool>(); 

        /// <summary>
        /// The sender's type names can only narrow a declared type. The first name that resolves,
        /// is assignable to defaultType and is not marked wins; otherwise defaultType is used.
        /// Example: declared IData with Types ["...Data"] reads a Data. With Types ["...IData",
        /// "...Data"], IData comes first and is chosen.
        /// </summary>
        public static object FromRpcValueDescription(this RpcValueDescription description, Type defaultType, bool includeTypeDescription)
        {
            var type = defaultType;
            if (includeTypeDescription)
            {
                defaultType = defaultType ?? typeof(object);
                // The peer's type names only narrow a declared type; with none declared the value
                // is read as plain JSON, so the peer cannot pick the type that is created.
                type = defaultType == typeof(object) ? defaultType :
                 description.Types?.Select(t => GetType(t))
                     .FirstOrDefault(t => t != null && defaultType.IsAssignableFrom(t) && t.GetInterfaces().All(i => i != typeof(IMarkerExcludeFromRpcType))) ?? defaultType;

                // A declared sequence type is kept even when a listed name fits. So List<Data>
                // sent for IEnumerable<IData> is read as the declared IEnumerable<IData>, not as
                // the sender's collection class.
                if (typeof(IEnumerable).IsAssignableFrom(defaultType))
                {
                    type = defaultType;
                }

                if (!bindInterfaceCache.ContainsKey(type))
                {
                    var typeList = new List<Type>();
                    typeList.AddInterfacesFromType(type);
                    // JsonConvert.DefaultSettings must already be set, or this call throws
                    // NullReferenceException. The bindings reach the deserialization below only if
                    // the delegate returns the same settings object on every call, as the callers
                    // arrange.
                    var jsonSerializerSettings = JsonConvert.DefaultSettings();
                    typeList.ForEach(t =>
                    {
                        jsonSerializerSettings.BindInterface(t);
                        bindInterfaceCache.TryAdd(t, true);
                    });
                }
            }
            else
            {
                type = defaultType;
            }

            // Uses JsonConvert's default settings, so the interface bindings made above apply
            // here.
            return JsonConvert.DeserializeObject(description.ValueJson, type);
        }

        static ConcurrentDictionary<string, Type> typeResolverCache = new ConcurrentDictionary<string, Type>();

        /// <summary>
        /// Type.GetType finds assembly-qualified names and names in the calling assembly or the
        /// core library. Other names are looked up in the cache, then in every loaded assembly. A
        /// name that is never found gives null and is not cached, so each later lookup scans again.
        /// </summary>
        static Type GetType(string typeName)
        {
            var type = Type.GetType(typeName);
            if (type != null) return type;

           typeResolverCache.TryGetValue(typeName, out type);
           if (type != null) return type;

            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
            {
                type = a.GetType(typeName);
                if (type != null)
                {
                    typeResolverCache.TryAdd(typeName, type);
                    return type;
                }
            }
            return null;
        }


        /// <summary>
        /// Yields each interface and then, recursively, the interfaces it extends. Because
        /// GetInterfaces already includes inherited ones, an interface reachable by several paths
        /// is yielded more than once. For Calculator this gives ICalculator, IDisposable,
        /// IDisposable.
        /// </summary>
        static IEnumerable<Type> GetParentInterfaces(Type type)
        {
            if (type == null) yield break;
            foreach (var i in type.GetInterfaces())
            {
                yield return i;
                foreach (var pi in GetParentInterfaces(i))
                {
                    yield return pi;
                }

            }

        }

        /// <summary>
        /// Yields the type and then its base classes up to object; the null base of object ends the
        /// recursion.
        /// </summary>
        static IEnumerable<Type> GetParentTypes(Type type)
        {
            if (type == null) yield break;
            yield return type;
            foreach (var t in GetParentTypes(type.BaseType))
            {
                yield return t;
            }
        }

        static IEnumerable<Type> GetTypeHierarchy(Type type)
        {
            var interfaces = GetParentInterfaces(type);
            // Counts how often each interface occurred. In the Calculator example, ICalculator
            // occurs once and IDisposable twice.
            var interfaceStats = interfaces.GroupBy(t => t).Select(g => new { type = g.First(), amount = g.Count() });
            // Ascending count puts derived interfaces before the ones they extend, since those are
            // seen more often. OrderBy is stable, so ties keep first-seen order.
            var iInterfaces = interfaceStats.OrderBy(g => g.amount).Select(g => g.type);

            var parentTypes = GetParentTypes(type);

            // Interfaces come first, then the class chain from the type itself up to object.
            // Because of this order, a reader declaring an interface matches the interface before
            // the class.
            return iInterfaces.Concat(parentTypes);
        }
    }
}
