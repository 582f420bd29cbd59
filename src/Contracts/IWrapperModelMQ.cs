/*
 * Pairs a RabbitMQ channel model with the connection it came from.
 */
using RabbitMQ.Client;
using RabbitMQ.Core.Contracts;
using System;

namespace RabbitMQ.Core.Contracts
{
  public interface IWrapperModelMQ : IDisposable
  {
    IModel Model { get; }
    IConnectionMQ ConnectionMQ { get; }
  }
}
