/*
 * Subscribes an existing queue to a fanout exchange and raises OnReceived with each message body
 * decoded as UTF-8. Consuming starts inside the constructor, so messages delivered before any
 * handler is attached to OnReceived are acknowledged and lost.
 */
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using RabbitMQ.Core.Contracts;
using System;
using System.Text;

namespace RabbitMQ.Core
{

    public class ReciverExchange : IReciver, IDisposable
    {
        private readonly IModel channel;
        private readonly EventingBasicConsumer consumer;
        private EventHandler<BasicDeliverEventArgs> receiverHandler;

        public event EventHandler<string> OnReceived;

        public ReciverExchange(string exchangeName, string queueName, IModel channel)
        {
            this.channel = channel;

            // Declaring again with the same type is accepted; the queue itself is not declared
            // here and must already exist.
            channel.ExchangeDeclare(exchangeName, type: "fanout");
            channel.QueueBind(queue: queueName, exchange: exchangeName, routingKey: "");

            consumer = new EventingBasicConsumer(this.channel);
            receiverHandler = (model, ea) =>
            {
                var body = ea.Body;
                var message = Encoding.UTF8.GetString(body.ToArray());
                OnReceived?.Invoke(this, message);
            };

            consumer.Received += receiverHandler;
            // With autoAck true, each message counts as acknowledged on delivery, so an exception
            // in an OnReceived handler does not bring the message back.
            channel.BasicConsume(queue: queueName, autoAck: true, consumer: consumer);
        }

        #region IDisposable Support
        private bool disposedValue = false;

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Only the handler is detached; the channel belongs to the caller and is left
                    // open.
                    consumer.Received -= receiverHandler;
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
        #endregion
    }
}
