// Stand-in for the maker's core library (namespaces DradaVel.OperationResults and
// DradaVel.Validation): only the members this library calls.
using DradaVel.Validation;
using System.Collections.Generic;

namespace DradaVel.Validation
{
    public interface IValidationMessage
    {
        string Message { get; }
    }

    public class ValidationMessage : IValidationMessage
    {
        public string Message { get; set; }
    }
}

namespace DradaVel.OperationResults
{
    public interface IOperationResult
    {
        bool IsSuccess { get; }
        IEnumerable<IValidationMessage> Messages { get; }
    }

    public interface IOperationResult<T> : IOperationResult
    {
        T Item { get; }
    }

    public static class OperationResult
    {
        public static IOperationResult<T> Success<T>(T item) => new OperationResult<T> { IsSuccess = true, Item = item };

        public static IOperationResult<T> Error<T>(string message) => OperationResult<T>.Error(message);
    }

    public class OperationResult<T> : IOperationResult<T>
    {
        public bool IsSuccess { get; set; }
        public IEnumerable<IValidationMessage> Messages { get; set; } = new List<IValidationMessage>();
        public T Item { get; set; }

        public static OperationResult<T> Error(string message) =>
            new OperationResult<T> { Messages = new List<IValidationMessage> { new ValidationMessage { Message = message } } };
    }
}
