/*
 * Exercises the config-model send and receive services against the local broker: direct-exchange
 * routing, rejection of unreadable or failing messages, single-message BasicGet, and use of the
 * configured port. Each test uses a fresh GUID-named queue and deletes it at the end, so reruns
 * see no leftover messages.
 */
using RabbitMQ.Client.Exceptions;
using RabbitMQ.Core.Model;
using RabbitMQ.Core.Service;
using System;
using System.Collections.Generic;
using System.Threading;
using Xunit;

namespace RabbitMQ.Core.Tests
{
    public class ConfigModelTests
    {
        /// <summary>
        /// Runs Receive on a thread of its own, as it never returns, until its queue is deleted.
        /// </summary>
        private static void StartReceive(RabbitReceiveConfigModel config, ReceiveMessageDelegate<Note> callback)
        {
            // A background thread does not keep the test process alive. Whatever exception ends
            // Receive is swallowed here.
            new Thread(() =>
            {
                try { new RabbitReceiveMessageService(config).Receive(callback); }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
        }

        [Fact]
        public void SentThroughDirectExchangeIsReceived()
        {
            var queueName = "direct-" + Guid.NewGuid();
            var send = Broker.Config<RabbitSendConfigModel>(queueName);
            var receive = Broker.Config<RabbitReceiveConfigModel>(queueName);
            // Sender and receiver get the same exchange, type, routing key and durability, so
            // their declarations of the exchange and queue agree.
            foreach (var config in new RabbitConfigModel[] { send, receive })
            {
                config.Exchange = "exchange-" + queueName;
                config.ExchangeType = ExchangeTypeEnum.direct;
                config.RoutingKey = "key";
                config.DurableQueue = true;
            }
            var received = new List<string>();

            // The message is sent before any receiver runs, so the assertion below depends on it
            // being held in the queue until then.
            Assert.True(new RabbitSendMessageService(send).Send(new Note { Text = "hello" }));
            StartReceive(receive, note => { lock (received) received.Add(note.Text); });

            Broker.Until(() => { lock (received) return received.Count == 1; });
            Assert.Equal("hello", received[0]);
            Broker.Delete(queueName, send.Exchange);
        }

        [Fact]
        public void BadBodyAndFailingCallbackAreRejectedNotRedelivered()
        {
            var queueName = "reject-" + Guid.NewGuid();
            var sender = new RabbitSendMessageService(Broker.Config<RabbitSendConfigModel>(queueName));
            var received = new List<string>();
            // A bare string cannot be read as a Note, so it is expected never to reach the
            // callback.
            sender.Send("not json");
            sender.Send(new Note { Text = "throw" });
            sender.Send(new Note { Text = "fine" });

            StartReceive(Broker.Config<RabbitReceiveConfigModel>(queueName), note =>
            {
                lock (received) received.Add(note.Text);
                if (note.Text == "throw") throw new InvalidOperationException();
            });

            // Messages arrive in order, so once "fine" is seen, both earlier messages have been
            // handled.
            Broker.Until(() => { lock (received) return received.Contains("fine"); });
            Assert.Equal(new[] { "throw", "fine" }, received);
            // A queue count of zero shows that neither the unreadable message nor the one whose
            // callback threw was put back.
            Assert.Equal(0u, Broker.OnChannel(m => m.QueueDeclarePassive(queueName).MessageCount));
            Broker.Delete(queueName);
        }

        [Fact]
        public void BasicGetTakesWaitingMessageThenReportsEmpty()
        {
            var queueName = "get-" + Guid.NewGuid();
            var sender = new RabbitSendMessageService(Broker.Config<RabbitSendConfigModel>(queueName));
            var receiver = new RabbitReceiveMessageService(Broker.Config<RabbitReceiveConfigModel>(queueName));
            var data = new Dictionary<string, object> { ["id"] = 7 };
            var results = new List<(bool, string, Dictionary<string, object>)>();

            // A whitespace-only body is refused, and Send returns false.
            Assert.False(sender.Send("   "));
            Assert.True(sender.Send("parcel"));
            // The callback gets a tuple of success flag, body or error text, and the data passed
            // in, unchanged.
            receiver.BasicGet(r => results.Add(r), data);
            // The queue is now empty, so this call reports failure with a non-empty message and
            // still passes back the same dictionary.
            receiver.BasicGet(r => results.Add(r), data);

            Assert.Equal((true, "parcel", data), results[0]);
            Assert.False(results[1].Item1);
            Assert.NotEmpty(results[1].Item2);
            Assert.Same(data, results[1].Item3);
            Broker.Delete(queueName);
        }

        [Fact]
        public void ConfiguredPortIsUsed()
        {
            // Nothing is expected to listen on 5999. The failure shows the given port is used
            // instead of 5672.
            Assert.Throws<BrokerUnreachableException>(() => RabbitBaseService.GetConnection("localhost", 5999, "guest", "guest", "/", 60));
        }
    }
}
