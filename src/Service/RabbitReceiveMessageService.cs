/*
 * Consumes UTF-8 messages from the configured queue in one of two ways. Receive runs a blocking
 * loop that turns each message from JSON into a T, hands it to a delegate, and acks or nacks it.
 * BasicGet pulls at most one raw string and acks it before calling back. Both open a channel on
 * the connection shared through ReceiveServerBase and dispose it on exit, which for Receive
 * happens only through an exception.
 */
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using RabbitMQ.Core.Model;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace RabbitMQ.Core.Service
{
    public class RabbitReceiveMessageService : ReceiveServerBase
    {

        public RabbitReceiveMessageService(RabbitConfigModel config) : base(config)
        {


        }
        /// <summary>
        /// 根据配置消费消息
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="receiveMethod"></param>
        public void Receive<T>(ReceiveMessageDelegate<T> receiveMethod)
        {
            try
            {
                using (var channel = GetConnection().CreateModel())
                {
                    // With an exchange set, the exchange and queue are declared and bound by
                    // RoutingKey; otherwise only the queue is declared and the default exchange
                    // routes to it by name.
                    if (!string.IsNullOrWhiteSpace(RabbitConfig.Exchange))
                    {
                        // Redeclaring an existing exchange or queue with different durability
                        // makes the broker close the channel, so these settings must match the
                        // sender's declarations.
                        channel.ExchangeDeclare(RabbitConfig.Exchange, RabbitConfig.ExchangeType.ToString(), RabbitConfig.DurableQueue, false);
                        channel.QueueDeclare(RabbitConfig.QueueName, RabbitConfig.DurableQueue, false, false, null);
                        channel.QueueBind(RabbitConfig.QueueName, RabbitConfig.Exchange, RabbitConfig.RoutingKey);
                    }
                    else
                    {
                        channel.QueueDeclare(RabbitConfig.QueueName, RabbitConfig.DurableQueue, false, false, null);
                    }


                    // A prefetch of one means the broker sends the next message only after the
                    // current one is acked or nacked.
                    channel.BasicQos(0, prefetchCount: 1, global: false);

                    //实例化消费者
                    var consumer = new QueueingBasicConsumer(channel);
                    //声明监听的队列
                    channel.BasicConsume(RabbitConfig.QueueName, false, consumer);

                    // The loop has no exit; per-message errors are caught inside, so only a
                    // failure outside the inner try, such as an ack on a closed channel, leaves
                    // Receive.
                    while (true)
                    {
                        var deliveryTag = 0UL;
                        var processingResult = ProcessingResultsEnum.Retry;
                        try
                        {
                            // Each pass waits half a second, capping throughput at about two
                            // messages per second.
                            Thread.Sleep(500);
                            #region 签收消息
                            // Blocks until the consumer has a delivery.
                            var ea = consumer.Queue.Dequeue();
                            deliveryTag = ea.DeliveryTag;
                            //获取消息
                            var message = ea.Body;
                            //解析内容
                            var json = Encoding.UTF8.GetString(message);
                            // A body that is not valid JSON for T throws here and is handled like
                            // a handler failure.
                            T value = JsonConvert.DeserializeObject<T>(json);
                            #endregion

                            #region 执行方法
                            receiveMethod(value);
                            processingResult = ProcessingResultsEnum.Accept;
                            #endregion
                        }
                        catch (Exception)
                        {
                            // Any exception from dequeue, decoding, parsing or the handler leads
                            // to a nack without requeue, so the broker discards or dead-letters
                            // the message instead of redelivering it.
                            processingResult = ProcessingResultsEnum.Reject;
                        }
                        finally
                        {
                            switch (processingResult)
                            {
                                case ProcessingResultsEnum.Accept:
                                    channel.BasicAck(deliveryTag, false);
                                    break;
                                case ProcessingResultsEnum.Retry:
                                    // Requeue true returns the message to the queue for
                                    // redelivery.
                                    channel.BasicNack(deliveryTag, false, true);
                                    break;
                                case ProcessingResultsEnum.Reject:
                                    channel.BasicNack(deliveryTag, false, false);
                                    break;
                            }
                        }


                    }


                }


            }
            catch (Exception)
            {

                throw;
            }


        }
        /// <summary>
        /// 根据配置获取消息
        /// </summary>
        /// <param name="basicGetMethod">接收方法（第一个参数是判断是否获取到了消息，第二个是string ，第三个是自定义的Dictionary）</param>
        /// <param name="data"></param>
        public void BasicGet(ReceiveMessageDelegate<(bool, string, Dictionary<string, object>)> basicGetMethod, Dictionary<string, object> data = null)
        {
            // Pulls a single message without auto-ack; it is acked before the callback, so a
            // callback exception does not return it to the queue.
            try
            {
                using (var channel = GetConnection().CreateModel())
                {
                    var result = channel.BasicGet(RabbitConfig.QueueName, false);
                    // BasicGet returns null when the queue is empty; the callback then gets false,
                    // a fixed text and the caller's data unchanged.
                    if (result != null)
                    {
                        // The body is passed as a raw string with no JSON parsing.
                        var str = Encoding.UTF8.GetString(result.Body);
                        channel.BasicAck(result.DeliveryTag, false);
                        basicGetMethod((true, str, data));
                    }
                    else
                    {
                        basicGetMethod((false, "未找到所需数据", data));
                    }

                }


            }
            catch (Exception)
            {

                throw;
            }


        }


    }
}
