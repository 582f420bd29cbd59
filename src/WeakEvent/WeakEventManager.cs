/*
 * Typed event manager that holds handlers only through weak references, so subscribing does not
 * keep a handler delegate alive. Add, Remove and Emit accept untyped objects and cast them to
 * EventHandler<T> or T, and a wrong type throws InvalidCastException. Each access locks the
 * collection, and handlers run while that lock is held. Emit also drops handlers that have been
 * collected.
 */
using System;

namespace RabbitMQ.Core.WeakEvent
{
  public class WeakEventManager<T> : IEventManager
  {
    readonly WeakCollection<EventHandler<T>> weakCollection = new WeakCollection<EventHandler<T>>();

    public event EventHandler<T> EventHandler
    {
      add
      {
        lock (weakCollection)
        {
          this.weakCollection.Add(value);
        }
      }
      remove
      {
        lock (weakCollection)
        {
          this.weakCollection.Remove(value);
        }
      }
    }

    protected virtual void OnEmit(T args)
    {
      lock (weakCollection)
      {
        foreach (var eventHandler in weakCollection.GetLiveItems())
        {
          eventHandler(this, args);
        }
      }
    }

    public Type EventArgsType => typeof(T);
    public void Add(object eventHandler) => EventHandler += (EventHandler<T>)eventHandler;
    public void Remove(object eventHandler) => EventHandler -= (EventHandler<T>)eventHandler;
    public void Emit(object eventArgs)
    {
      lock (weakCollection)
      {
        foreach (var eventHandler in weakCollection.GetLiveItems())
        {
          eventHandler?.Invoke(this, (T)eventArgs);
        }
      }
    }
  }
}
