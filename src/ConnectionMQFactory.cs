/*
 * Hands out pooled ConnectionMQ instances and creates up to 1024 of them on demand. Each one is
 * created with this factory as its owner, so disposing it calls Free and puts it back. Dispose
 * collects every connection the pool has created and closes each one.
 */
using RabbitMQ.Core.Contracts;
using RabbitMQ.Core.Extension;
using System;
using System.Collections.Concurrent;

namespace RabbitMQ.Core
{
    public class ConnectionMQFactory : IConnectionMQFactory, IDisposable
    {
        private readonly IObjectPool<IConnectionMQ> connectionPool;
        private readonly IRabbitMQConfiguration configuration;

        public ConnectionMQFactory(IRabbitMQConfiguration configuration)
        {
            this.configuration = configuration;
            int poolSize = 1024;
            this.connectionPool = new ObjectPoolLazy<IConnectionMQ>(poolSize, () =>
            {
                return new ConnectionMQ(configuration, this);
            });
        }

        public IConnectionMQ CreateConnectionMQ()
        {
            return this.connectionPool.Get();

        }

        public void Free(IConnectionMQ connection)
        {
            this.connectionPool.Release(connection);
        }

        #region IDisposable Support
        private bool disposedValue = false;

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // GetAll waits until every created connection has been returned, so Dispose
                    // blocks while any connection is still in use.
                    var connections = this.connectionPool.GetAll();
                    foreach (var connection in connections)
                    {
                        // A ConnectionMQ is closed through DisposeInternal because its own Dispose
                        // would only return it to this pool.
                        if (connection is ConnectionMQ)
                        {
                            (connection as ConnectionMQ).DisposeInternal();
                        }
                        else
                        {
                            connection.Dispose();
                        }
                    }
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
        #endregion
    }
}
