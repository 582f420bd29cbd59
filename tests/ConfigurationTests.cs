/*
 * Checks how RabbitMQConfiguration reads the RabbitMQ section, fills in its defaults and forms
 * queue and exchange names. Also checks how ConnectionMQFactory pools connections and channels.
 * The pooling test needs the local broker.
 */
using Microservices.Server.Services;
using Microsoft.Extensions.Configuration;
using RabbitMQ.Core.Contracts;
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace RabbitMQ.Core.Tests
{
    public class ConfigurationTests
    {
        private static RabbitMQConfiguration Read(Dictionary<string, string> values) =>
            new RabbitMQConfiguration(new ConfigurationBuilder().AddInMemoryCollection(values).Build());

        [Fact]
        public void ReadsTheSectionItsDefaultsAndNamesQueues()
        {
            var configuration = Read(new Dictionary<string, string>
            {
                ["RabbitMQ:ServerNameMQ"] = "broker",
                ["RabbitMQ:VirtualHostMQ"] = "vh",
                ["RabbitMQ:UserNameMQ"] = "user",
                ["RabbitMQ:PasswordMQ"] = "secret",
                ["RabbitMQ:IsStrongTypeNames"] = "true",
                ["RabbitMQ:IncludeTypeDescription"] = "false",
                ["RabbitMQ:RESPONSE_TIMEOUT"] = "1234",
            });
            Assert.Equal(("broker", "vh", "user", "secret"), (configuration.GetRabbitMQServerName(), configuration.GetRabbitMQVirtualHost(), configuration.GetRabbitMQUserName(), configuration.GetRabbitMQPassword()));
            Assert.True(configuration.IsStrongTypeNames());
            Assert.False(configuration.IncludeTypeDescription());
            Assert.Equal(1234, configuration.GetRpcConfig().RESPONSE_TIMEOUT);

            // With only ServerNameMQ given: strong type names off, type description on,
            // RESPONSE_TIMEOUT 60000.
            var defaults = Read(new Dictionary<string, string> { ["RabbitMQ:ServerNameMQ"] = "broker" });
            Assert.False(defaults.IsStrongTypeNames());
            Assert.True(defaults.IncludeTypeDescription());
            Assert.Equal(60000, defaults.GetRpcConfig().RESPONSE_TIMEOUT);

            var add = typeof(ICalculator).GetMethod(nameof(ICalculator.Add));
            // The name is the interface, a dot, the method, then each parameter's short type name
            // after a comma, in parentheses. Add(int, int) gives "ICalculator.Add(,Int32,Int32)".
            Assert.Equal("ICalculator.Add(,Int32,Int32)", defaults.GetRabbitMQQueueName("ICalculator", "Add", add.GetParameters()));
            // Exchange names follow the same form; a parameterless event gives
            // "INotifier.Noted()", the exchange EventTests publishes to.
            Assert.Equal("INotifier.Noted()", defaults.GetRabbitMQExchangeName("INotifier", "Noted", Enumerable.Empty<System.Reflection.ParameterInfo>()));
        }

        [Fact]
        public void RefusesASectionWithoutServerName()
        {
            // A missing ServerNameMQ throws a plain Exception whose message names the key.
            var error = Assert.Throws<Exception>(() => Read(new Dictionary<string, string> { ["RabbitMQ:UserNameMQ"] = "guest" }));
            Assert.Contains("ServerNameMQ", error.Message);
        }
    }

    public class ConnectionTests
    {
        [Fact]
        public void PoolsConnectionsAndChannels()
        {
            var configuration = new RabbitMQConfiguration(Broker.Configuration());
            var factory = new ConnectionMQFactory(configuration);
            var connection = factory.CreateConnectionMQ();
            Assert.True(connection.IsAlive);
            var channel = connection.GetChannel();
            // Disposing a channel hands it back to the pool, so the next GetChannel returns the
            // same object, still open.
            channel.Dispose();
            var again = connection.GetChannel();
            Assert.Same(channel, again);
            Assert.True(again.Model.IsOpen);
            again.Dispose();

            // Disposing a pooled connection leaves it open, and the factory hands out the same
            // instance again.
            connection.Dispose();
            Assert.True(connection.IsAlive);
            Assert.Same(connection, factory.CreateConnectionMQ());
            connection.Dispose();

            // Only disposing the factory closes its connections. A ConnectionMQ built directly
            // closes on its own Dispose.
            factory.Dispose();
            Assert.False(connection.IsAlive);

            var own = new ConnectionMQ(configuration);
            own.Dispose();
            Assert.False(own.IsAlive);
        }
    }
}
