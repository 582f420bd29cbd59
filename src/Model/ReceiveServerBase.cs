/*
 * Base for the send and receive services, holding a configuration and lazily opening a connection
 * on first use.
 */
using RabbitMQ.Client;
using RabbitMQ.Core.Service;

namespace RabbitMQ.Core.Model
{
    public abstract class ReceiveServerBase
    {
        /// <summary>
        /// Static, so every instance of every subclass shares the first connection opened, built
        /// from the settings of whichever instance called first.
        /// </summary>
        public static IConnection Connection;
        private static readonly object connectionLock = new object();
        public RabbitConfigModel RabbitConfig { get; set; }
        public ReceiveServerBase(RabbitConfigModel config)
        {
            RabbitConfig = config;
        }
        public IConnection GetConnection()
        {
            // The lock keeps concurrent first calls from opening two connections.
            lock (connectionLock)
            if (Connection == null)
                Connection = RabbitBaseService.GetConnection(RabbitConfig.IP, RabbitConfig.Port, RabbitConfig.UserName, RabbitConfig.Password, RabbitConfig.VirtualHost, 60);
            return Connection;
        }
    }

}
