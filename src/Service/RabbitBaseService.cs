/*
 * Opens an AMQP connection from host, port, credentials, virtual host and heartbeat, and passes
 * any failure on to the caller unchanged.
 */
using RabbitMQ.Client;
using System;

namespace RabbitMQ.Core.Service
{
    public class RabbitBaseService
    {
        /// <summary>
        /// 获取连接
        /// </summary>
        /// <param name="ip"></param>
        /// <param name="port"></param>
        /// <param name="userName"></param>
        /// <param name="password"></param>
        /// <param name="virtualHost"></param>
        /// <param name="heartbeat"></param>
        /// <returns></returns>
        public static IConnection GetConnection(string ip, int port, string userName, string password, string virtualHost, ushort heartbeat)
        {
            try
            {
                // The endpoint URI holds only the host, so a value the Uri constructor cannot
                // parse throws here; the port comes from the separate Port setting.
                var factory = new ConnectionFactory
                {
                    Endpoint = new AmqpTcpEndpoint(new Uri("amqp://" + ip + "/")),
                    Port = port,
                    UserName = userName,
                    Password = password,
                    VirtualHost = virtualHost,
                    RequestedHeartbeat = heartbeat
                };
                return factory.CreateConnection();
            }
            catch (Exception)
            {
                throw;
            }

        }
    }
}
