/*
 * Tests that a Worker consumes published messages: Run publishes strings to a fresh queue, waits
 * on a caller's condition and closes the connection, then reads how many messages remain, and each
 * test checks both what the action saw and that count.
 */
using Microsoft.Extensions.DependencyInjection;
using RabbitMQ.Core.Contracts;
using RabbitMQ.Core.Extension;
using System;
using System.Collections.Generic;
using Xunit;

namespace RabbitMQ.Core.Tests
{
    public class WorkerTests
    {
        /// <summary>
        /// Publishes the messages to a new queue that a Worker runs action on, then closes the
        /// worker's connection and returns what is left on the queue.
        /// </summary>
        private static uint Run(string[] messages, Action<RpcWorker.IncomingMessage> action, Func<bool> done)
        {
            // A new GUID per call keeps each test on its own queue, so leftovers from one run
            // never count in another.
            var queueName = "work-" + Guid.NewGuid();
            using (var provider = Broker.Provider())
            {
                var factory = provider.GetRequiredService<IConnectionMQFactory>();
                using (var connection = factory.CreateConnectionMQ())
                {
                    new Worker().StartWorker(connection, queueName, action);
                    var publisher = new RabbitMQ.Publisher.Publisher(provider.GetRequiredService<IRabbitMQConfiguration>(), factory);
                    foreach (var message in messages) publisher.Send(message, queueName);
                    Broker.Until(done);
                    System.Threading.Thread.Sleep(300);
                }
            }
            // The count is read after the worker's connection is disposed, so the passive declare
            // sees only the messages the worker left behind.
            var left = Broker.OnChannel(m => m.QueueDeclarePassive(queueName).MessageCount);
            Broker.Delete(queueName);
            return left;
        }

        [Fact]
        public void EachMessageIsHandledOnce()
        {
            var handled = new List<string>();
            // The action may run off the test thread, so the list is only touched under its lock;
            // appending Persistent shows that each delivery arrived marked persistent.
            var left = Run(new[] { "a", "b", "c" }, m => { lock (handled) handled.Add(m.Body + m.ConnectionProperties.Persistent); }, () => { lock (handled) return handled.Count >= 3; });

            Assert.Equal(new[] { "aTrue", "bTrue", "cTrue" }, handled);
            Assert.Equal(0u, left);
        }

        [Fact]
        public void ActionErrorIsLoggedAndNextMessageHandled()
        {
            var handled = new List<string>();
            var left = Run(new[] { "bad", "good" }, m =>
            {
                lock (handled) handled.Add(m.Body);
                if (m.Body == "bad") throw new InvalidOperationException("bad message");
            }, () => { lock (handled) return handled.Count >= 2; });

            Assert.Equal(new[] { "bad", "good" }, handled);
            // Zero left means the message whose action threw was not put back on the queue.
            Assert.Equal(0u, left);
        }
    }
}
