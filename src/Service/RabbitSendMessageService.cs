/*
 * Publishes text, or a value serialized to JSON, over a short-lived channel on the shared
 * connection. Each send first declares the queue, and also the exchange and their binding when an
 * exchange is configured. A message can therefore be sent before any consumer has declared them.
 */
using RabbitMQ.Client;
using RabbitMQ.Core.Model;
using Newtonsoft.Json;
using System;
using System.Text;

namespace RabbitMQ.Core.Service
{
    /// <summary>
    /// 发送消息服务
    /// </summary>
    public class RabbitSendMessageService : ReceiveServerBase
    {
        public RabbitSendMessageService(RabbitSendConfigModel config) : base(config)
        {

        }



        /// <summary>
        /// 根据配置发送消息
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        public bool Send<T>(T message)
        {
            string jsonMsg = JsonConvert.SerializeObject(message);
            return Send(jsonMsg);
        }
        public bool Send(string message)
        {
            // Null, empty or whitespace text returns false without sending; a null value from
            // Send<T> serializes to the text null and is sent.
            if (string.IsNullOrWhiteSpace(message))
            {
                return false;
            }
            try
            {
                using (var channel = GetConnection().CreateModel())
                {
                    var msgBody = Encoding.UTF8.GetBytes(message);
                    if (!string.IsNullOrEmpty(RabbitConfig.Exchange))
                    {
                        // Declared durable with DurableQueue, as Receive declares it.
                        channel.ExchangeDeclare(RabbitConfig.Exchange, RabbitConfig.ExchangeType.ToString(), RabbitConfig.DurableQueue, false, null);
                    }
                    // The queue is declared in both modes, even though the exchange path reaches
                    // it through the binding below.
                    channel.QueueDeclare(RabbitConfig.QueueName, RabbitConfig.DurableQueue, false, false, null);
                    var properties = channel.CreateBasicProperties();
                    // Delivery mode 2 asks the broker to persist the message and 1 keeps it in
                    // memory; persistence also needs a durable queue.
                    properties.DeliveryMode = Convert.ToByte(RabbitConfig.DurableMessage ? 2 : 1);
                    if (!string.IsNullOrEmpty(RabbitConfig.Exchange))
                    {
                        channel.QueueBind(RabbitConfig.QueueName, RabbitConfig.Exchange, RabbitConfig.RoutingKey);
                    }
                    //没有交换机时选择队列模式发送消息
                    if (string.IsNullOrEmpty(RabbitConfig.Exchange))
                    {
                        // The empty exchange name is the default exchange, which routes by queue
                        // name.
                        channel.BasicPublish("", RabbitConfig.QueueName, properties, msgBody);
                    }
                    else
                    {
                        channel.BasicPublish(RabbitConfig.Exchange, RabbitConfig.RoutingKey, properties, msgBody);
                    }

                    // True means the publish call returned; broker errors surface as exceptions.
                    return true;
                }
            }
            catch (Exception)
            {

                throw;
            }
        }

    }
}
