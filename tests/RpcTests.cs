/*
 * End-to-end RPC tests against the local broker. They cover proxy calls answered by Broker.Serve
 * workers, a server exception turned into a caller error, a timeout with no worker, headers
 * RpcClient adds, separate replies for overlapping calls on one client, and the
 * RpcValueDescription rules. Tests that read replies as IOperationResult<string> first bind that
 * interface on the shared JSON settings. Queues get fresh GUID names and are deleted afterwards.
 */
using DradaVel.OperationResults;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RabbitMQ.Core.Contracts;
using RabbitMQ.Core.Interceptors;
using Spbex.Core.Infrastructure;
using Taldalix.Core.dotnet;
using Taldalix.Core.Infrastructure;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace RabbitMQ.Core.Tests
{
    /// <summary>
    /// The marker keeps this class out of the type names, while its base Data is still listed.
    /// </summary>
    public class MarkedData : Data, IMarkerExcludeFromRpcType
    {
    }

    public class RpcTests
    {
        /// <summary>
        /// Supplies the ApplicationIdentity "billing" and the initial data Tenant "north", which
        /// the client is expected to send as message headers.
        /// </summary>
        private class Scope : IScopeContextAccessor, IScopeContext, IScopeConfiguration
        {
            public IScopeContext ScopeContext => this;
            public string ApplicationIdentity => "billing";
            public IScopeConfiguration Configuraton => this;
            public IDictionary<string, object> GetConfiguratonInitialData() => new Dictionary<string, object> { ["Tenant"] = "north" };
        }

        [Fact]
        public async Task ProxyCallsAreAnsweredByTheWorker()
        {
            using var provider = Broker.Provider();
            using var connection = provider.GetRequiredService<IConnectionMQFactory>().CreateConnectionMQ();
            var calculator = new Calculator();
            Broker.Serve<ICalculator>(provider, connection, calculator);
            var proxy = Broker.Proxy<ICalculator>(new RpcInterceptor<ICalculator>(provider));

            Assert.Equal(5, proxy.Add(2, 3));
            var grown = proxy.Grow(new Data { Name = "box", Size = 4 });
            // The reply lists IData before Data, and IData fits the declared type first. The
            // result is therefore built from the bound interface, not as a Data.
            Assert.IsNotType<Data>(grown);
            Assert.Equal(("box!", 8), (grown.Name, grown.Size));
            Assert.Equal(14, await proxy.TwiceAsync(7));
            proxy.Ping();
            await proxy.PingAsync();
            // This is asserted right after the calls, so the void call and the awaited Task call
            // are expected to return only after the worker has run them.
            Assert.Equal(2, calculator.Pings);
        }

        [Fact]
        public void ServerExceptionBecomesRpcCallError()
        {
            using var provider = Broker.Provider();
            using var connection = provider.GetRequiredService<IConnectionMQFactory>().CreateConnectionMQ();
            Broker.Serve<ICalculator>(provider, connection, new Calculator());
            var proxy = Broker.Proxy<ICalculator>(new RpcInterceptor<ICalculator>(provider));

            // A plain Exception whose message starts with "RPC call error : " and includes the
            // server's own message.
            var error = Assert.Throws<Exception>(() => proxy.Fail("out of paper"));
            Assert.StartsWith("RPC call error : ", error.Message);
            Assert.Contains("out of paper", error.Message);
        }

        [Fact]
        public void CallWithoutWorkerTimesOut()
        {
            using var provider = Broker.Provider();
            var queueName = "nobody-" + Guid.NewGuid();
            // No worker listens on this queue; the short timeout keeps the test quick.
            using var client = new RpcClient { RESPONSE_TIMEOUT = 300 };

            var result = client.Call(provider, queueName, new object[] { 1 });

            Assert.False(result.IsSuccess);
            Assert.Equal("time out ... RabbitMQ, routingKey " + queueName, result.Messages.Single().Message);
        }

        [Fact]
        public void CallCarriesHeadersAndReturnsTheReply()
        {
            using var provider = Broker.Provider(s => s.AddSingleton<IScopeContextAccessor, Scope>());
            using var connection = provider.GetRequiredService<IConnectionMQFactory>().CreateConnectionMQ();
            JsonConvert.DefaultSettings().BindInterface(typeof(IOperationResult<string>));
            var queueName = "headers-" + Guid.NewGuid();
            IDictionary<string, object> headers = null;
            // The worker echoes the body, so the reply Item is the request itself: one description
            // whose ValueJson is "6".
            new RpcWorker().StartWorker(connection, queueName, message =>
            {
                headers = message.ConnectionProperties.Headers;
                return message.Body;
            });
            using var client = new RpcClient { RESPONSE_TIMEOUT = 10000 };

            var result = client.Call(provider, queueName, new object[] { 6 });

            Assert.True(result.IsSuccess);
            Assert.Equal("6", JsonConvert.DeserializeObject<RpcValueDescription[]>(result.Item).Single().ValueJson);
            Assert.Equal(false, headers["IsStrongTypeNames"]);
            // The RabbitMQ client delivers string header values as byte arrays, so they are
            // decoded as UTF-8 here.
            Assert.Equal("billing", Encoding.UTF8.GetString((byte[])headers["ApplicationIdentity"]));
            Assert.Equal("north", Encoding.UTF8.GetString((byte[])headers["Tenant"]));
            Broker.Delete(queueName);
        }

        [Fact]
        public void CallsOnOneClientKeepTheirOwnReplies()
        {
            using var provider = Broker.Provider();
            var factory = provider.GetRequiredService<IConnectionMQFactory>();
            using IConnectionMQ slowConnection = factory.CreateConnectionMQ(), fastConnection = factory.CreateConnectionMQ();
            JsonConvert.DefaultSettings().BindInterface(typeof(IOperationResult<string>));
            var queueName = "turns-" + Guid.NewGuid();
            // Each queue has its own worker on its own connection. One waits 1000 ms and the other
            // 200 ms before echoing.
            foreach (var (connection, name, delay) in new[] { (slowConnection, "slow", 1000), (fastConnection, "fast", 200) })
            {
                new RpcWorker().StartWorker(connection, queueName + name, message =>
                {
                    Thread.Sleep(delay);
                    return message.Body;
                });
            }
            using var client = new RpcClient { RESPONSE_TIMEOUT = 10000 };
            client.Call(provider, queueName + "fast", new object[] { "warm" }); // so that the first call below waits first

            var slow = Task.Factory.StartNew(() => client.Call(provider, queueName + "slow", new object[] { "slow" }), TaskCreationOptions.LongRunning);
            Thread.Sleep(300);
            // This call starts while the slow one is still pending, and its reply arrives first.
            // Each result must still contain its own argument.
            var fast = client.Call(provider, queueName + "fast", new object[] { "fast" });

            Assert.Contains("fast", fast.Item);
            Assert.Contains("slow", slow.Result.Item);
            Broker.Delete(queueName + "slow");
            Broker.Delete(queueName + "fast");
        }

        [Fact]
        public void ValueDescriptionRules()
        {
            Broker.Configuration(); // sets the shared JSON settings
            // Marked type omitted, base and interface kept. Plain names with strongTypeNames
            // false, assembly-qualified names with true, and no names at all when description is
            // off.
            var described = new MarkedData { Name = "a", Size = 1 }.ToRpcValueDescription(false, true);
            Assert.Contains(typeof(IData).ToString(), described.Types);
            Assert.Contains(typeof(Data).ToString(), described.Types);
            Assert.DoesNotContain(typeof(MarkedData).ToString(), described.Types);
            Assert.Contains(typeof(Data).AssemblyQualifiedName, new Data().ToRpcValueDescription(true, true).Types);
            Assert.Null(new Data().ToRpcValueDescription(false, false).Types);

            var named = new RpcValueDescription { ValueJson = "{\"Name\":\"b\"}", Types = new[] { typeof(Data).ToString() } };
            // With object declared, the listed Data name is ignored and Json.NET returns a
            // JObject.
            Assert.Equal("b", (string)Assert.IsType<JObject>(named.FromRpcValueDescription(typeof(object), true))["Name"]);
            Assert.Equal("b", Assert.IsType<Data>(named.FromRpcValueDescription(typeof(IData), true)).Name);

            var list = new List<Data> { new Data { Name = "c" } }.ToRpcValueDescription(false, true)
                .FromRpcValueDescription(typeof(IEnumerable<IData>), true);
            // The declared IEnumerable<IData> wins over List<Data>, and Json.NET builds a
            // List<IData> for it.
            Assert.Equal("c", Assert.IsType<List<IData>>(list).Single().Name);
        }
    }
}
