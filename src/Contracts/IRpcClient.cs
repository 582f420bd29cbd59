/*
 * Contract for a disposable client that sends parameters to a named queue and returns a string
 * result.
 */
using DradaVel.OperationResults;
using System;

namespace RabbitMQ.Core.Contracts
{
  public interface IRpcClient : IDisposable
  {
    IOperationResult<string> Call(IServiceProvider serviceProvider, string queueName, object[] parameters);
  }
}
