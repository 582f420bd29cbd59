/*
 * Queue consumer for one-way messages. Each delivery is decoded as UTF-8 and passed with its
 * properties to the processing action, and no reply is sent. The action is supplied through
 * StartWorker and stored before the base worker is started.
 */
using RabbitMQ.Client.Events;
using RabbitMQ.Core.Contracts;
using DradaVel;
using System;
using System.Text;

namespace RabbitMQ.Core
{
    public class Worker : AbstractWorker
    {
        /// <summary>
        /// Reuses RpcWorker's message type, so both workers pass their handlers the same message
        /// shape.
        /// </summary>
        private Action<RpcWorker.IncomingMessage> processingAction;

        public void StartWorker(IConnectionMQ connectionMQ, string queueName, Action<RpcWorker.IncomingMessage> processingAction)
        {
            this.processingAction = processingAction;
            StartWorker(connectionMQ, queueName);
        }

        /// <summary>
        /// Exceptions from the action are only logged; each delivery is acked after the action.
        /// </summary>
        protected override void OnReceived(object model, BasicDeliverEventArgs args)
        {
            var body = args.Body;

            try
            {
                var message = Encoding.UTF8.GetString(body.ToArray());
                Console.WriteLine("OnReceived [" + args.RoutingKey + "] " + StringHelper.Left(message, 80));
                var inMessage = new RpcWorker.IncomingMessage
                {
                    Body = message,
                    ConnectionProperties = args.BasicProperties
                };
                processingAction.Invoke(inMessage);
            }
            catch (Exception e)
            {
                Console.WriteLine(" [.] Error : " + e.Message);
            }
            finally
            {
                // Acking in finally removes a message from the queue even when the action fails,
                // so it is not redelivered.
                channel.Model.BasicAck(args.DeliveryTag, false);
            }
        }
    }
}
