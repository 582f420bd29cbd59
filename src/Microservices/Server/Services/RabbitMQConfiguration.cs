/*
 * Reads the broker settings once, at construction, from the RabbitMQ configuration section and
 * serves them through getters. It also builds queue and exchange names from a service name, a
 * method name and a parameter list, so the same signature always yields the same name.
 */
using Microsoft.Extensions.Configuration;
using RabbitMQ.Core.Extension;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;

namespace Microservices.Server.Services
{
    public class RabbitMQConfiguration : IRabbitMQConfiguration
    {
        private string rabbitMQServerName;
        private string rabbitMQVirtualHost;
        private string rabbitMQUserName;
        private string rabbitMQPassword;
        private bool isStrongTypeNames;
        private bool includeTypeDescription;
        private RpcConfig rpcConfig;

        public RabbitMQConfiguration(IConfiguration configuration)
        {
            // ServerNameMQ is the only required key; the other string settings stay null when
            // absent.
            var serverName = (configuration.GetSection("RabbitMQ")).GetValue<string>("ServerNameMQ");
            if (serverName == null)
            {
                throw new Exception("Not found configuration RabbitMQ.ServerNameMQ");
            }
            this.rabbitMQServerName = serverName;
            this.rabbitMQVirtualHost = (configuration.GetSection("RabbitMQ")).GetValue<string>("VirtualHostMQ");
            this.rabbitMQUserName = (configuration.GetSection("RabbitMQ")).GetValue<string>("UserNameMQ");
            this.rabbitMQPassword = (configuration.GetSection("RabbitMQ")).GetValue<string>("PasswordMQ");
            // When a key is missing, these defaults apply: IsStrongTypeNames false,
            // IncludeTypeDescription true and RESPONSE_TIMEOUT 60000.
            this.isStrongTypeNames = (configuration.GetSection("RabbitMQ")).GetValue<bool>("IsStrongTypeNames", false);
            this.includeTypeDescription = (configuration.GetSection("RabbitMQ")).GetValue<bool>("IncludeTypeDescription", true);
            var timeout = (configuration.GetSection("RabbitMQ")).GetValue<int>("RESPONSE_TIMEOUT", 60000);
            this.rpcConfig = new RpcConfig()
            {
                RESPONSE_TIMEOUT = timeout,
            };
        }

        public string GetRabbitMQServerName() => this.rabbitMQServerName;
        public string GetRabbitMQVirtualHost() => this.rabbitMQVirtualHost;
        public string GetRabbitMQUserName() => this.rabbitMQUserName;
        public string GetRabbitMQPassword() => this.rabbitMQPassword;
        public bool IsStrongTypeNames() => this.isStrongTypeNames;

        public bool IncludeTypeDescription() => this.includeTypeDescription;

        public RpcConfig GetRpcConfig() => this.rpcConfig;

        /// <summary>
        /// A comma is written before each parameter's short type name. Service Orders, method Get
        /// and parameters (int id, string name) give Orders.Get(,Int32,String), and no parameters
        /// give Orders.Get(). Type.Name carries no namespace or generic arguments, so
        /// List&lt;int&gt; appears as List`1.
        /// </summary>
        public string GetRabbitMQQueueName(string serviceName, string methodName, IEnumerable<ParameterInfo> psignature)
        {
            var parameters = new StringBuilder();
            foreach (var p in psignature)
            {
                parameters.Append(",");
                parameters.Append(p.ParameterType.Name);
            }
            return $"{serviceName}.{methodName}({parameters})";
        }

        /// <summary>
        /// The exchange name is the same string as the queue name for that signature.
        /// </summary>
        public string GetRabbitMQExchangeName(string serviceName, string methodName, IEnumerable<ParameterInfo> psignature) => this.GetRabbitMQQueueName(serviceName, methodName, psignature);
    }
}
