/*
 * Checks that handlers added to an EventInterceptor proxy receive messages published to the
 * event's fanout exchange, and stop receiving them once removed. Also checks that WeakEventManager
 * calls only the handlers still added and reports its event argument type.
 */
using RabbitMQ.Core.Interceptors;
using RabbitMQ.Core.Model;
using RabbitMQ.Core.Service;
using RabbitMQ.Core.WeakEvent;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Xunit;

namespace RabbitMQ.Core.Tests
{
    public class Note
    {
        public string Text { get; set; }
    }

    public interface INotifier : IDisposable
    {
        event EventHandler<Note> Noted;
    }

    public class EventTests
    {
        [Fact]
        public void PublishedEventsReachTheHandlerUntilItIsRemoved()
        {
            using var provider = Broker.Provider();
            using var proxy = Broker.Proxy<INotifier>(new EventInterceptor<INotifier>(provider));
            var received = new List<string>();
            EventHandler<Note> handler = (sender, note) => { lock (received) received.Add(note.Text); };
            // Adding the handler goes through the interceptor, which is expected to start
            // listening on the exchange named for the event.
            proxy.Noted += handler;
            var config = Broker.Config<RabbitSendConfigModel>("notes-" + Guid.NewGuid());
            // Matches the exchange name GetRabbitMQExchangeName forms for Noted. A fanout exchange
            // ignores routing keys and copies each message to every bound queue.
            config.Exchange = "INotifier.Noted()";
            config.ExchangeType = ExchangeTypeEnum.fanout;
            var sender = new RabbitSendMessageService(config);

            sender.Send(new Note { Text = "one" });
            sender.Send(new Note { Text = "two" });
            Broker.Until(() => { lock (received) return received.Count == 2; });
            proxy.Noted -= handler;
            sender.Send(new Note { Text = "three" });
            // A message that should not arrive cannot be waited for with Until, so the test gives
            // it a fixed 500 ms to show up wrongly.
            Thread.Sleep(500);

            Assert.Equal(new[] { "one", "two" }, received);
            Broker.Delete(config.QueueName);
        }

        [Fact]
        public void WeakEventManagerAddsRemovesAndEmits()
        {
            var manager = new WeakEventManager<Note>();
            var first = new List<string>();
            var second = new List<string>();
            EventHandler<Note> one = (s, n) => first.Add(n.Text);
            EventHandler<Note> two = (s, n) => second.Add(n.Text);
            manager.Add(one);
            manager.Add(two);

            manager.Emit(new Note { Text = "a" });
            manager.Remove(one);
            manager.Emit(new Note { Text = "b" });

            Assert.Equal(new[] { "a" }, first);
            Assert.Equal(new[] { "a", "b" }, second);
            Assert.Equal(typeof(Note), manager.EventArgsType);
        }
    }
}
