using RabbitMQ.Client;
using RabbitMQ.Core.Service;

namespace RabbitMQ.Core.Model
{
    public abstract class ReceiveServerBase
    {
        /// <summary>
        /// Static, so every service shares one connection, opened with the config of whichever
        /// instance connects first.
        /// </summary>
        public static IConnection Connection;
        public RabbitConfigModel RabbitConfig { get; set; }
        public ReceiveServerBase(RabbitConfigModel config)
        {
            RabbitConfig = config;
        }
        public IConnection GetConnection()
        {
            // The null check has no lock, so two threads calling at once can each open a
            // connection.
            if (Connection == null)
                Connection = RabbitBaseService.GetConnection(RabbitConfig.IP, RabbitConfig.Port, RabbitConfig.UserName, RabbitConfig.Password, RabbitConfig.VirtualHost, 60);
            return Connection;
        }
    }

}
