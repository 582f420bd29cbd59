/*
 * Untyped access to a typed event manager, for instances created through reflection.
 */
using System;

namespace RabbitMQ.Core.WeakEvent
{
  public interface IEventManager
  {
    Type EventArgsType { get; }
    void Emit(Object eventArgs);
    void Add(object eventHandler);
    void Remove(object eventHandler);
  }
}
