/*
 * Contract for sending a string message to a named queue.
 */
namespace RabbitMQ.Core.Contracts
{
  public interface ITransmitter
  {
    void Send(string message, string queueName);
  }
}
