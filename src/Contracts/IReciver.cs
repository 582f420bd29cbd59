/*
 * Contract for a source that raises OnReceived with each incoming message string.
 */
using System;

namespace RabbitMQ.Core.Contracts
{
  public interface IReciver
  {
    event EventHandler<string> OnReceived;
  }
}
