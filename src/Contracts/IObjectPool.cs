using System.Collections.Generic;

namespace RabbitMQ.Core.Contracts
{
  /// <summary>
  /// Интерфейс обобщённого пула объектов типа T
  /// </summary>
  public interface IObjectPool<T>
  {
    /// <summary>
    /// Получить свободный объект из пула
    /// </summary>
    /// <returns>Объект из пула</returns>
    T Get();
    /// <summary>
    /// Получить все объекты пула
    /// </summary>
    IEnumerable<T> GetAll();
    /// <summary>
    /// Освободить объект и сохранить его в пуле
    /// </summary>
    /// <param name="item"></param>
    void Release(T item);

    /// <summary>
    /// Number of objects the pool holds.
    /// </summary>
    int PoolSize { get;}
  }
}
