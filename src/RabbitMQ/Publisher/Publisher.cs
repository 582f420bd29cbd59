/*
 * Sends one text message per call straight to a named queue. It uses a pooled connection and
 * channel, which are given back when the using blocks end.
 */
using RabbitMQ.Client;
using RabbitMQ.Core.Contracts;
using RabbitMQ.Core.Extension;
using System.Text;

namespace RabbitMQ.Publisher
{
    public class Publisher : ITransmitter
    {
        private readonly IRabbitMQConfiguration configuration;
        private readonly IConnectionMQFactory connectionFactory;

        public Publisher(IRabbitMQConfiguration configuration, IConnectionMQFactory connectionFactory)
        {
            this.configuration = configuration;
            this.connectionFactory = connectionFactory;
        }

        public void Send(string message, string queueName)
        {
            using (var connection = this.connectionFactory.CreateConnectionMQ())
            {
                using (var channel = connection.GetChannel())
                {
                    var body = Encoding.UTF8.GetBytes(message);
                    var properties = channel.Model.CreateBasicProperties();
                    // Persistent asks the broker to store the message on disk when the queue is
                    // durable.
                    properties.Persistent = true;
                    // The empty exchange name is the default exchange, which routes by queue name,
                    // so queueName must name an existing queue.
                    channel.Model.BasicPublish("", queueName, properties, body);
                }
            }
        }
    }
}
