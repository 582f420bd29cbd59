/*
 * Queue consumer that answers RPC requests. Each delivery is decoded as UTF-8 and passed with its
 * properties to the processing function. The function's string result, or the exception text when
 * it throws, is wrapped in an operation result, serialized to JSON and published to the request's
 * ReplyTo queue with the same CorrelationId. The function is supplied through StartWorker and
 * stored before the base worker is started.
 */
using Newtonsoft.Json;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using RabbitMQ.Core.Contracts;
using DradaVel;
using DradaVel.OperationResults;
using System;
using System.Text;

namespace RabbitMQ.Core
{
    public class RpcWorker : AbstractWorker
    {
        private Func<IncomingMessage, string> processingFunction;
        /// <summary>
        /// Worker passes the same message type to its action.
        /// </summary>
        public class IncomingMessage
        {
            public string Body { get; set; }
            public IBasicProperties ConnectionProperties { get; set; }
        }

        public void StartWorker(IConnectionMQ connectionMQ, string queueName, Func<IncomingMessage, string> processingFunction)
        {
            this.processingFunction = processingFunction;
            StartWorker(connectionMQ, queueName);
        }

        protected override void OnReceived(object model, BasicDeliverEventArgs args)
        {
            IOperationResult<string> operationResult = null;
            var body = args.Body;
            var receivedProps = args.BasicProperties;

            var replyProps = channel.Model.CreateBasicProperties();
            // Copying the CorrelationId lets the caller match this reply to its request.
            replyProps.CorrelationId = receivedProps.CorrelationId;
            try
            {
                var message = Encoding.UTF8.GetString(body.ToArray());
                Console.WriteLine("OnReceived [" + args.RoutingKey + "] " + StringHelper.Left(message, 280));
                var inMessage = new IncomingMessage
                {
                    Body = message,
                    ConnectionProperties = args.BasicProperties
                };
                operationResult = OperationResult.Success<string>(processingFunction.Invoke(inMessage));
            }
            catch (Exception e)
            {
                Console.WriteLine(" [.] Error : " + e.Message);
                // The full exception text, not only its message, goes back to the caller as the
                // error.
                operationResult = OperationResult<string>.Error(e.ToString());
            }
            try
            {
                var jsonStr = JsonConvert.SerializeObject(operationResult);
                var responseBytes = Encoding.UTF8.GetBytes(jsonStr);
                // The default exchange "" routes by queue name, so the reply goes straight to the
                // ReplyTo queue.
                channel.Model.BasicPublish("", receivedProps.ReplyTo, replyProps, responseBytes);
            }
            catch (Exception e)
            {
                Console.WriteLine(" [.] Error : " + e.Message);
                operationResult = OperationResult<string>.Error(e.ToString());
            }
            finally
            {
                // The ack runs in finally, so every delivery is acknowledged and not redelivered,
                // even when processing or the reply fails.
                channel.Model.BasicAck(args.DeliveryTag, false);
            }
        }
    }
}
