/*
 * Makes a blocking request-reply call over the broker. Call borrows a pooled connection and
 * channel, declares a fresh reply queue and correlation id, and copies the caller's scope into
 * message headers. It then publishes the serialized parameters to the target queue and waits up to
 * RESPONSE_TIMEOUT milliseconds for the matching reply. The consumer's handler writes replies into
 * the shared respQueue, and Call takes its result from there; the finally block detaches the
 * handler and cancels the consumer. A timeout yields an error result rather than an exception.
 */
using Newtonsoft.Json;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using RabbitMQ.Core.Contracts;
using TaldaLix.Core;
using Taldalix.Core.Infrastructure;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Microsoft.Extensions.DependencyInjection;
using DradaVel.OperationResults;

namespace RabbitMQ.Core
{
    public class RpcClient : IRpcClient, IDisposable
    {
        /// <summary>
        /// Milliseconds, passed to TryTake; at its default of 0, TryTake does not wait, so Call
        /// times out unless a reply is already queued.
        /// </summary>
        public int RESPONSE_TIMEOUT;

        /// <summary>
        /// Carries replies from the consumer's delivery thread to the thread waiting in Call.
        /// </summary>
        private BlockingCollection<string> respQueue = new BlockingCollection<string>();
        private EventHandler<BasicDeliverEventArgs> receiverHandler;

        private IBasicProperties CreateProps(IModel channel)
        {
            // QueueDeclare with no arguments creates a server-named, exclusive, auto-deleting
            // queue, so each call gets its own reply queue.
            var replyQueueName = channel.QueueDeclare().QueueName;
            var props = channel.CreateBasicProperties();
            // A new id for every call lets the consumer ignore messages that belong to other
            // requests.
            var correlationId = Guid.NewGuid().ToString();
            props.CorrelationId = correlationId;
            props.ReplyTo = replyQueueName;

            return props;
        }

        private EventingBasicConsumer CreateConsumer(IModel channel, IBasicProperties props)
        {
            var consumer = new EventingBasicConsumer(channel);
         
            // Kept in a field so that Call's finally block can unsubscribe this same delegate.
            receiverHandler = (model, ea) =>
                {
                    // Compares against the props created for this call, which the closure
                    // captures.
                    if (ea.BasicProperties.CorrelationId == props.CorrelationId)
                    {
                        respQueue.Add(Encoding.UTF8.GetString(ea.Body.ToArray()));
                    }
                };
            consumer.Received += receiverHandler;

            consumer.Shutdown += shutdownHandler;
            return consumer;
        }

        // Will get called by the consumer interface. Useful for diagnosing...
        private void shutdownHandler(object sender, ShutdownEventArgs e)
        {
        }

        public IOperationResult<string> Call(IServiceProvider serviceProvider, string queueName, object[] parameters)
        {
            IOperationResult<string> result = null;
            var connectionFactory = serviceProvider.GetRequiredService<IConnectionMQFactory>();
            // The reply queue and handler are fields, so calls on one client take turns.
            lock (respQueue)
            using (var connection = connectionFactory.CreateConnectionMQ())
            {
                using (var channel = connection.GetChannel())
                {
                    var scopeContextAccessor = serviceProvider.GetService<IScopeContextAccessor>();
                    var scopeContext = scopeContextAccessor?.ScopeContext;

                    string consumerTag = null;
                    EventingBasicConsumer consumer = null;
                    
                    try
                    {
                        Console.Out.WriteLine($"RPC Cell {queueName} Thread:{Thread.CurrentThread.ManagedThreadId}");
                        var props = this.CreateProps(channel.Model);

                        // New properties may have null Headers, so an empty dictionary is
                        // supplied.
                        props.Headers = props.Headers ?? new Dictionary<string, object>();
                        props.Headers.Add("IsStrongTypeNames", connection.IsStrongTypeNames);
                        if (scopeContext?.ApplicationIdentity != null)
                        {   
                            props.Headers.Add("ApplicationIdentity", scopeContext.ApplicationIdentity);
                        }
                        // Runs after the fixed headers, so an initial-data entry with the same
                        // key, for example IsStrongTypeNames, replaces the value set above.
                        scopeContext?.Configuraton?
                            .GetConfiguratonInitialData()
                            .ToList()
                            .ForEach( e => {
                                if ( props.Headers.ContainsKey(e.Key))
                                {
                                    props.Headers[e.Key] = e.Value;
                                }
                                else
                                {
                                    props.Headers.Add(e.Key, e.Value);
                                }
                            });

                        consumer = this.CreateConsumer(channel.Model, props);
                        // Each parameter becomes its RPC description using the connection's
                        // type-name flags, and the whole array is then sent as one UTF-8 JSON
                        // body.
                        var preRequest = parameters.Select( p => p.ToRpcValueDescription( connection.IsStrongTypeNames, connection.IncludeTypeDescription)).ToArray();
                        var messageBytes =
                        Encoding.UTF8.GetBytes(
                            JsonConvert.SerializeObject(preRequest));

                        // Publishing to the default exchange routes the message to the queue named
                        // queueName.
                        channel.Model.BasicPublish("", queueName, props, messageBytes);
                        // The reply queue already exists from CreateProps, so a reply that arrives
                        // before this consumer starts waits in the queue and is still delivered.
                        consumerTag = channel.Model.BasicConsume(queue: props.ReplyTo, autoAck: true, consumer: consumer);

                        // Blocks the calling thread until a reply with this correlation id arrives
                        // or the timeout passes.
                        if (!respQueue.TryTake(out string resp, RESPONSE_TIMEOUT))
                        {
                            result = OperationResult.Error<string>("time out ... RabbitMQ, routingKey " + queueName);
                        }
                        else
                        {
                            // The reply body must be JSON that can be read as an
                            // IOperationResult<string>.
                            result = JsonConvert.DeserializeObject<IOperationResult<string>>(resp);
                        }
                    }
                    catch (Exception exception)
                    {
                        throw exception;
                    }
                    finally
                    {
                        // consumer is still null if an exception came before CreateConsumer, and
                        // consumerTag is null if it came before BasicConsume, so each cleanup step
                        // runs only for what was set up.
                        if (consumer != null)
                        {
                            consumer.Received -= receiverHandler;
                            consumer.Shutdown -= shutdownHandler;
                        }

                        if (consumerTag?.Length > 0)
                        {
                            // Cancelling stops deliveries before the channel goes back to the
                            // pool.
                            channel.Model.BasicCancel(consumerTag);
                        }
                    }
                }
            }

            return result;
        }

        #region IDisposable Support
        private bool disposedValue = false; // Для определения избыточных вызовов

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // After this, adding to or taking from respQueue throws
                    // ObjectDisposedException, so the client cannot make further calls.
                    respQueue.Dispose();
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
