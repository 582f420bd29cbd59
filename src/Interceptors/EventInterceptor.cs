/*
 * Proxy interceptor that delivers the events of TService from RabbitMQ exchanges to local
 * handlers. The constructor reflects over TService's events, creates a weak event manager for each
 * one keyed by event name, and maps the names of each event's add and remove accessors to that
 * event. For each event it then opens a channel on one shared connection and declares a
 * server-named queue wrapped in a ReciverExchange for the exchange named after the service and
 * event. Each received message is turned into the event's argument type and emitted to the live
 * handlers. Intercepted add and remove calls register or unregister handlers, and an intercepted
 * Dispose call releases every tracked object.
 */
using Castle.DynamicProxy;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using DradaVel;
using RabbitMQ.Core.Contracts;
using RabbitMQ.Core.WeakEvent;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace RabbitMQ.Core.Interceptors
{
  public class EventInterceptor<TService> : InterceptorMQ
    where TService : IDisposable
  {
    /// <summary>
    /// Created by the first CreateReciver call and shared by all receivers.
    /// </summary>
    private IConnectionMQ connectionMQ = null;
    private readonly List<IReciver> recivers = new List<IReciver>();
    private readonly ConcurrentDictionary<string, IEventManager> eventManagers = new ConcurrentDictionary<string, IEventManager>();
    /// <summary>
    /// Maps an accessor method name, such as add_Changed for an event named Changed, to the event
    /// name; eventRemove does the same for remove accessors.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> eventAdd = new ConcurrentDictionary<string, string>();
    private readonly ConcurrentDictionary<string, string> eventRemove = new ConcurrentDictionary<string, string>();
    /// <summary>
    /// A stack, so Dispose pops objects in reverse order: each receiver and its channel go first,
    /// then the connection, then the factory.
    /// </summary>
    private readonly ConcurrentStack<IDisposable> disposableObjectList = new ConcurrentStack<IDisposable>();

    public EventInterceptor(IServiceProvider serviceProvider) : base(serviceProvider)
    {
      // Receivers are created here, so the connection and queues exist as soon as the proxy is
      // built, before any handler is added.
      BindEventsToExchange();
    }

    private void BindEventsToExchange()
    {
      var serviceType = typeof(TService);
      // Создаем для каждого EventHadler свой EventManager
      foreach (var eventInfo in serviceType.GetEvents())
        CreateEventManager(eventInfo);
      // Подписываемся на очередь соотвутствующую названию EventHandler-а с типом имени {имя-сервиса}ИмяСобытия
      foreach (var eventManager in eventManagers)
      {
        var reciver = CreateReciver(eventManager.Key);
        EventHandler<string> receiverEventHandler = (object sender, string message) =>
        {
          // The message is read as JSON into the event's argument type recorded by its manager.
          var eventArgs = JsonConvert.DeserializeObject(message, eventManager.Value.EventArgsType);
          // Эмитирует событие после того как получит его из очереди, таким образом подключаясь к этой очерди
          eventManager.Value.Emit(eventArgs);
        };
        reciver.OnReceived += receiverEventHandler;
        recivers.Add(reciver);
      }
    }

    private IReciver CreateReciver(string eventName)
    {
      if (connectionMQ == null)
      {
        var connectionFactory = serviceProvider.GetRequiredService<IConnectionMQFactory>();
        disposableObjectList.Push(connectionFactory);
        connectionMQ = connectionFactory.CreateConnectionMQ();
        disposableObjectList.Push(connectionMQ);
      }
      var wrapperMQ = connectionMQ.GetChannel();
      // Создаем временную очередь с автоудалением при отключении от очереди и уникальной именем
      var queueName = wrapperMQ.Model.QueueDeclare(
        queue: "",
        durable: false,
        exclusive: true,
        autoDelete: true,
        arguments: null).QueueName;

      // With an empty signature the exchange name depends only on the service type name and the
      // event name.
      var exchangeName = GetExchangeName(typeof(TService).Name, eventName, Enumerable.Empty<ParameterInfo>());
      var reciverExchange = new ReciverExchange(exchangeName, queueName, wrapperMQ.Model);
      disposableObjectList.Push(wrapperMQ);
      disposableObjectList.Push(reciverExchange);
      return reciverExchange;
    }

    private void CreateEventManager(EventInfo eventInfo)
    {
      // The handler type must be generic: EventHandler<Foo> gives Foo, while a plain EventHandler
      // has no generic arguments and the index throws.
      var eventArgsType = eventInfo.EventHandlerType.GetGenericArguments()[0];
      var eventManagerType = typeof(WeakEventManager<>).MakeGenericType(eventArgsType);
      // Built through reflection because the argument type is known only at run time, for example
      // WeakEventManager<Foo>.
      var weakEventManager = (IEventManager)Activator.CreateInstance(eventManagerType);
      eventManagers.TryAdd(eventInfo.Name, weakEventManager);
      eventAdd.TryAdd(eventInfo.GetAddMethod().Name, eventInfo.Name);
      eventRemove.TryAdd(eventInfo.GetRemoveMethod().Name, eventInfo.Name);
    }

    /// <summary>
    /// Matching is by method name only, so any intercepted method whose name equals an accessor's
    /// name is treated as that accessor.
    /// </summary>
    private bool IsAddEventHandler(IInvocation invocation) => eventAdd.ContainsKey(invocation.Method.Name);

    private bool IsRemoveEventHandler(IInvocation invocation) => eventRemove.ContainsKey(invocation.Method.Name);

    private void CheckArguments(IInvocation invocation)
    {
      // Accessors take exactly one argument, the handler delegate.
      if (invocation.Arguments.Count() != 1) throw new Exception("Error adding handler, there should be only one argument, " + invocation.Method.Name);
      // A null handler makes GetType throw, and a delegate type not built from a generic
      // definition makes GetGenericTypeDefinition throw.
      if (invocation.Arguments[0].GetType().GetGenericTypeDefinition() != typeof(EventHandler<>)) throw new Exception("Error adding handler, the argument must be a EventHandler<> type, " + invocation.Method.Name);
    }

    private void AddEventHandler(IInvocation invocation)
    {
      CheckArguments(invocation);
      // These lookups find a value because IsAddEventHandler has already matched the key and
      // CreateEventManager filled both maps together.
      eventAdd.TryGetValue(invocation.Method.Name, out string eventName);
      eventManagers.TryGetValue(eventName, out IEventManager eventManager);
      eventManager.Add(invocation.Arguments[0]);
    }

    private void RemoveEventHandler(IInvocation invocation)
    {
      CheckArguments(invocation);
      eventRemove.TryGetValue(invocation.Method.Name, out string eventName);
      eventManagers.TryGetValue(eventName, out IEventManager eventManager);
      eventManager.Remove(invocation.Arguments[0]);
    }

    /// <summary>
    /// Proceed is never called, so every call other than Dispose and the event accessors is
    /// dropped.
    /// </summary>
    public override void Intercept(IInvocation invocation)
    {
      // вызываем Dispose
      if (invocation.Method.Name == "Dispose")
      {
        Dispose();
      }
      else
      {
        // Перехватываем только добавление или отписку на подписку, по-этому все остальное пропускаем
        if (IsAddEventHandler(invocation)) AddEventHandler(invocation);
        if (IsRemoveEventHandler(invocation)) RemoveEventHandler(invocation);
      }
    }

    #region IDisposable Support
    private bool disposedValue = false; // Для определения избыточных вызовов Dispose

    /// <summary>
    /// The flag makes a second Dispose skip the release loop; the base Dispose is still called each
    /// time.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if (!disposedValue)
      {
        if (disposing)
        {
          // Отписываемся от ранее подключенных EventHandler-ов.
          IDisposable item = null;
          // Popping until the stack is empty disposes each tracked object once and leaves the
          // stack empty.
          while (disposableObjectList.TryPop(out item))
          {
            // Освобождаем управляемое состояние (управляемые объекты). 
            item.Dispose();
          }

        }
        disposedValue = true;
      }
      base.Dispose(disposing);
    }
    #endregion
  }
}
