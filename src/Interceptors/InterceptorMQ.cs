/*
 * Base for Castle interceptors that route proxy calls over RabbitMQ. The constructor resolves the
 * RabbitMQ configuration from the service provider, which subclasses use to name queues and
 * exchanges, and registers interface bindings for the operation result, validation message and
 * scope context types on the JSON default settings. Dispose here only sets a flag, and subclasses
 * override Dispose(bool) to release their own resources.
 */
using Castle.DynamicProxy;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using RabbitMQ.Core.Extension;
using DradaVel.OperationResults;
using DradaVel.Validation;
using Spbex.Core.Infrastructure;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace RabbitMQ.Core.Interceptors
{
  public abstract class InterceptorMQ : IInterceptor, IDisposable
  {
    protected readonly IRabbitMQConfiguration configuration;
    protected readonly IServiceProvider serviceProvider;
    public abstract void Intercept(IInvocation invocation);
    protected string GetQueueName(string serviceName, string methodName, IEnumerable<ParameterInfo> psignature)
    => configuration.GetRabbitMQQueueName(serviceName, methodName, psignature);

    protected string GetExchangeName(string serviceName, string methodName, IEnumerable<ParameterInfo> psignature)
    => configuration.GetRabbitMQExchangeName(serviceName, methodName, psignature);

    public InterceptorMQ(IServiceProvider serviceProvider)
    {
      this.serviceProvider = serviceProvider;
      configuration = serviceProvider.GetRequiredService<IRabbitMQConfiguration>();
      // JsonConvert.DefaultSettings must be set before any interceptor is built, because it is
      // invoked here and invoking a null delegate throws.
      InterfaceBinderHelper.BindInterface(JsonConvert.DefaultSettings(), typeof(IOperationResult));
      InterfaceBinderHelper.BindInterface(JsonConvert.DefaultSettings(), typeof(IValidationMessage));
      InterfaceBinderHelper.BindInterface(JsonConvert.DefaultSettings(), typeof(IOperationResult<string>));
      InterfaceBinderHelper.BindInterface(JsonConvert.DefaultSettings(), typeof(IScopeContext));
    }

    #region IDisposable Support

    private bool disposedValue = false; // Для определения избыточных вызовов Dispose

    protected virtual void Dispose(bool disposing)
    {
      if (!disposedValue)
      {
        if (disposing)
        {
        }

        disposedValue = true;
      }
    }

    /// <summary>
    /// Subclasses call this when they intercept a call to the proxy's Dispose.
    /// </summary>
    public void Dispose()
    {
      Dispose(true);
    }
    #endregion
  }
}
