/*
 * Supplies the RabbitMQ connection settings and RPC options, and builds exchange and queue names
 * from a service name, a method name and a parameter signature.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Security;

namespace RabbitMQ.Core.Extension
{
  public interface IRabbitMQConfiguration
  {
    bool IsStrongTypeNames(); // RpcValueDescription as additional parameter
    bool IncludeTypeDescription(); // as RpcValueDescription
    string GetRabbitMQServerName();
    string GetRabbitMQVirtualHost();
    string GetRabbitMQUserName();
    string GetRabbitMQPassword();
    RpcConfig GetRpcConfig();
    /// <summary>
    /// EventInterceptor calls this with the event name as methodName and an empty signature.
    /// </summary>
    string GetRabbitMQExchangeName(string serviceName, string methodName, IEnumerable<ParameterInfo> psignature);
    string GetRabbitMQQueueName(string serviceName, string methodName, IEnumerable<ParameterInfo> psignature);
  }
}
