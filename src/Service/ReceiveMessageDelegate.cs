/*
 * Callback type that receives one value per consumed message.
 */
namespace RabbitMQ.Core.Service
{
    public delegate void ReceiveMessageDelegate<T>(T value);
}
