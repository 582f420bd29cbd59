using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using RabbitMQ.Core.Contracts;

namespace RabbitMQ.Core
{
    /// <summary>
    /// Consumes a named queue on a pooled channel; each delivery goes to OnReceived, which acks it.
    /// </summary>
    public abstract class AbstractWorker
    {
        protected IWrapperModelMQ channel;

        public void StartWorker(IConnectionMQ connectionMQ, string queueName)
        {
            channel = connectionMQ.GetChannel();
            channel.Model.QueueDeclare(queue: queueName, durable: false, exclusive: false, autoDelete: false, arguments: null);
            var consumer = new EventingBasicConsumer(channel.Model);
            consumer.Received += OnReceived;
            channel.Model.BasicConsume(queue: queueName, autoAck: false, consumer: consumer);
        }

        protected abstract void OnReceived(object model, BasicDeliverEventArgs args);
    }
}
