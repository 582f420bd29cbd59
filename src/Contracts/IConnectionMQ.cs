using System;

namespace RabbitMQ.Core.Contracts
{
  /// <summary>
  /// Interface of connection to RabbitMQ
  /// </summary>
  public interface IConnectionMQ : IDisposable
  {
    /// <summary>
    /// A channel taken here is given back with ReleaseChannel.
    /// </summary>
    IWrapperModelMQ GetChannel();
    void ReleaseChannel(IWrapperModelMQ channel);

    /// <summary>
    /// Quarantees that connection was alive
    /// </summary>
    bool IsAlive { get; }

    /// <summary>
    /// Returns value type description (DataContracts) as additional rpc parameter (RpcValueDescription)
    /// </summary>
    bool IsStrongTypeNames { get; }

    /// <summary>
    /// Returns true if include manifest (including expected type) in rpc call result. See RpcValueDescription
    /// </summary>
    bool IncludeTypeDescription { get; }
    
  }

  /// <summary>
  /// Пулл соединений, также определяет новый пулл каналов, если соединения закрываются
  /// </summary>
  public interface IConnectionMQFactory : IDisposable
  {
    /// <summary>
    /// Acts as a pool: connections created here are returned with Free.
    /// </summary>
    IConnectionMQ CreateConnectionMQ();
    void Free(IConnectionMQ connection);
  }
}
