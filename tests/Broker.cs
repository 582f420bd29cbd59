/*
 * Shared test helpers for a local broker with guest credentials. They build configuration and a DI
 * container, make target-less interface proxies, serve an implementation as one RpcWorker per
 * method, build send and receive config models, and open a separate connection to inspect or
 * delete queues. The static constructor installs one JsonSerializerSettings as
 * JsonConvert.DefaultSettings, so interface bindings accumulate on a single object across tests.
 * Until polls a condition and asserts it.
 */
using Castle.DynamicProxy;
using Microservices.Server.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using RabbitMQ.Client;
using RabbitMQ.Core.Contracts;
using RabbitMQ.Core.Extension;
using RabbitMQ.Core.Model;
using RabbitMQ.Core.Service;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RabbitMQ.Core.Tests
{
    /// <summary>
    /// Gives RPC calls an interface-typed argument and result; Data is the class the caller sends.
    /// </summary>
    public interface IData
    {
        string Name { get; set; }
        int Size { get; set; }
    }

    public class Data : IData
    {
        public string Name { get; set; }
        public int Size { get; set; }
    }

    public interface ICalculator : IDisposable
    {
        int Add(int a, int b);
        IData Grow(IData data);
        Task<int> TwiceAsync(int a);
        void Ping();
        Task PingAsync();
        int Fail(string message);
    }

    public class Calculator : ICalculator
    {
        /// <summary>
        /// Counted by both Ping and PingAsync; RpcTests expects 2 after one call of each.
        /// </summary>
        public int Pings;
        public int Add(int a, int b) => a + b;
        /// <summary>
        /// "box" with size 4 comes back as "box!" with size 8.
        /// </summary>
        public IData Grow(IData data) => new Data { Name = data.Name + "!", Size = data.Size * 2 };
        public Task<int> TwiceAsync(int a) => Task.FromResult(a * 2);
        public void Ping() => Pings++;
        public Task PingAsync() { Pings++; return Task.CompletedTask; }
        /// <summary>
        /// The exception's message is expected to reach the caller inside its "RPC call error"
        /// text.
        /// </summary>
        public int Fail(string message) => throw new InvalidOperationException(message);
        public void Dispose() { }
    }

    /// <summary>
    /// Does the caller's part: configuration, container, shared JSON settings and the serving side.
    /// </summary>
    public static class Broker
    {
        private static readonly JsonSerializerSettings settings = new JsonSerializerSettings();

        /// <summary>
        /// Runs before the first use of any Broker member, so calling any of them is enough to set
        /// the shared settings.
        /// </summary>
        static Broker()
        {
            JsonConvert.DefaultSettings = () => settings;
        }

        /// <summary>
        /// Raises RESPONSE_TIMEOUT from the default of 60000 shown in ConfigurationTests to 10000.
        /// </summary>
        public static IConfiguration Configuration() => new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string>
            {
                ["RabbitMQ:ServerNameMQ"] = "localhost",
                ["RabbitMQ:VirtualHostMQ"] = "/",
                ["RabbitMQ:UserNameMQ"] = "guest",
                ["RabbitMQ:PasswordMQ"] = "guest",
                ["RabbitMQ:RESPONSE_TIMEOUT"] = "10000",
            })
            .Build();

        /// <summary>
        /// register runs after the default registrations. With Microsoft DI the last registration
        /// of a service wins, so callers can add or replace services, such as
        /// IScopeContextAccessor.
        /// </summary>
        public static ServiceProvider Provider(Action<ServiceCollection> register = null)
        {
            var services = new ServiceCollection();
            services.AddSingleton<IRabbitMQConfiguration>(new RabbitMQConfiguration(Configuration()));
            services.AddSingleton<IConnectionMQFactory, ConnectionMQFactory>();
            register?.Invoke(services);
            return services.BuildServiceProvider();
        }

        /// <summary>
        /// The proxy has no target, so every member call goes to the interceptor.
        /// </summary>
        public static TService Proxy<TService>(IInterceptor interceptor) where TService : class =>
            new ProxyGenerator().CreateInterfaceProxyWithoutTarget<TService>(interceptor);

        /// <summary>
        /// Starts an RpcWorker for each method of TService on the queue named for it.
        /// </summary>
        public static void Serve<TService>(IServiceProvider provider, IConnectionMQ connection, TService implementation)
        {
            var configuration = provider.GetRequiredService<IRabbitMQConfiguration>();
            // On an interface, GetMethods lists only the methods it declares. ICalculator's
            // inherited Dispose gets no worker.
            foreach (var method in typeof(TService).GetMethods())
            {
                // Must equal the name the proxy side computes for the method, for example
                // "ICalculator.Add(,Int32,Int32)".
                var queueName = configuration.GetRabbitMQQueueName(typeof(TService).Name, method.Name, method.GetParameters());
                new RpcWorker().StartWorker(connection, queueName, message =>
                {
                    var arguments = JsonConvert.DeserializeObject<RpcValueDescription[]>(message.Body);
                    // Arguments are matched by position, with each parameter's declared type as
                    // the default. A body with fewer descriptions than parameters throws
                    // IndexOutOfRangeException.
                    var values = method.GetParameters()
                        .Select((p, i) => arguments[i].FromRpcValueDescription(p.ParameterType, configuration.IncludeTypeDescription()))
                        .ToArray();
                    var result = method.Invoke(implementation, values);
                    // Wait blocks the worker callback until the task ends. Task<T> gives its
                    // Result; a plain Task gives null, the same as a void method.
                    if (result is Task task)
                    {
                        task.Wait();
                        result = method.ReturnType.IsGenericType ? method.ReturnType.GetProperty("Result").GetValue(task) : null;
                    }
                    return JsonConvert.SerializeObject(result.ToRpcValueDescription(connection.IsStrongTypeNames, connection.IncludeTypeDescription));
                });
            }
        }

        /// <summary>
        /// Only the fixed local-broker fields are set; callers fill in the exchange, routing key
        /// and durability.
        /// </summary>
        public static T Config<T>(string queueName) where T : RabbitConfigModel, new() => new T
        {
            IP = "localhost",
            Port = 5672,
            UserName = "guest",
            Password = "guest",
            VirtualHost = "/",
            QueueName = queueName,
        };

        /// <summary>
        /// Runs action on a channel of a connection of the test's own.
        /// </summary>
        public static T OnChannel<T>(Func<IModel, T> action)
        {
            // Uses a connection of its own, closed after the action, so inspecting a queue never
            // touches the factory's pooled connections.
            using (var connection = RabbitBaseService.GetConnection("localhost", 5672, "guest", "guest", "/", 60))
            using (var model = connection.CreateModel())
            {
                return action(model);
            }
        }

        /// <summary>
        /// Deletes the exchange before the queue. The message count QueueDelete returns is
        /// discarded.
        /// </summary>
        public static void Delete(string queueName, string exchangeName = null) => OnChannel(m =>
        {
            if (exchangeName != null) m.ExchangeDelete(exchangeName);
            return m.QueueDelete(queueName);
        });

        /// <summary>
        /// Polls every 50 ms. After the deadline the condition is checked once more and asserted,
        /// so a test fails instead of hanging. With the default 10000 ms that is about 200 polls.
        /// </summary>
        public static void Until(Func<bool> condition, int milliseconds = 10000)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(milliseconds);
            while (!condition() && DateTime.UtcNow < deadline) Thread.Sleep(50);
            Assert.True(condition());
        }
    }
}
