/*
 * Interceptor that forwards each call on a TService proxy to a server as an RPC over RabbitMQ. For
 * each call it creates an RpcClient with the configured timeout, names the queue from the service,
 * method and parameters, and sends the arguments. It then turns the reply back into the method's
 * return value, and a call to Dispose disposes the interceptor instead. The call blocks until the
 * reply arrives, so a method returning a Task gets one that has already completed.
 */
using Castle.DynamicProxy;
using Newtonsoft.Json;
using RabbitMQ.Core.Extension;
using DradaVel.OperationResults;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace RabbitMQ.Core.Interceptors
{
  public class RpcInterceptor<TService> : InterceptorMQ
    where TService : IDisposable
  {
    public RpcInterceptor(IServiceProvider serviceProvider) : base(serviceProvider)
    {

    }

    public override void Intercept(IInvocation invocation)
    {
      // A new client for each call, disposed when the call ends.
      using (var rpcClient = new RpcClient())
      {
        rpcClient.RESPONSE_TIMEOUT = configuration.GetRpcConfig().RESPONSE_TIMEOUT;
        var serviceName = typeof(TService).Name;
        var queueName = GetQueueName(serviceName, invocation.Method.Name, invocation.Method.GetParameters());
        // Мы перехватили освобождение соединения
        if (invocation.Method.Name == "Dispose")
        {
          Dispose();
        }
        else
        {
          if (JsonConvert.DefaultSettings == null)
          {
            throw new Exception("Newtonsoft.Json.DefaultSettings is not initialization");
          }
          //Перехватываем вызов метода и направляем его на сервер
          var jsonSettings = JsonConvert.DefaultSettings();
          jsonSettings.JsonBindParameters(invocation.Method);
          var operationResult = rpcClient.Call(serviceProvider, queueName, invocation.Arguments);
          if (!operationResult.IsSuccess)
          {
            // A failed result becomes an exception whose text joins all of its messages.
            throw new Exception("RPC call error : " + string.Join(", ", operationResult.Messages.Select(m => m.Message)));
          }
          if (invocation.Method.ReturnType != typeof(void))
          {
            var returnString = operationResult.Item;
            // The reply is an RpcValueDescription in JSON whose ValueJson holds the value.
            var rpcDescriptor = JsonConvert.DeserializeObject<RpcValueDescription>(returnString);
            var isTaskOfT = invocation.Method.ReturnType.IsGenericType && invocation.Method.ReturnType.GetGenericTypeDefinition().Equals(typeof(Task<>));
            // For Task<int> the value is read as int, and any other return type is used as it
            // stands.
            var valueType = isTaskOfT ? invocation.Method.ReturnType.GetGenericArguments()[0] : invocation.Method.ReturnType;
            // A ValueJson of "null", in any letter case, gives null without being read as the
            // value type.
            var returnValue = rpcDescriptor.ValueJson.ToLower() == "null" ? null :
            rpcDescriptor.FromRpcValueDescription(valueType, configuration.IncludeTypeDescription());
            // Returning the value from the server
            if (invocation.Method.ReturnType == typeof(Task))
            {
              // A plain Task carries no value, so a completed task is returned.
              invocation.ReturnValue = Task.CompletedTask;
            }
            else if (isTaskOfT)
            {
              // The value is read as T and returned as a Task of the declared result type.
              invocation.ReturnValue = typeof(Task).GetMethod(nameof(Task.FromResult)).MakeGenericMethod(valueType).Invoke(null, new[] { returnValue });
            }
            else
            {
              invocation.ReturnValue = returnValue;
            }
          }
        }
      }
    }
  }
}
