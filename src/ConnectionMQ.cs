/*
 * Wraps one open broker connection and lends out channels on it from a pool of at most 100. The
 * pool creates channels only when they are first needed. The connection is opened in the
 * constructor, so the broker must be reachable with the configured credentials at construction
 * time. Channels are taken with GetChannel and come back through ReleaseChannel to be reused. When
 * a factory builds this object, disposing it hands it back to that factory's pool instead of
 * closing it; only DisposeInternal closes the connection.
 */
using Newtonsoft.Json;
using RabbitMQ.Client;
using RabbitMQ.Core.Contracts;
using RabbitMQ.Core.Extension;
using System;
using System.Collections.Concurrent;

namespace RabbitMQ.Core
{
    public class ConnectionMQ : IConnectionMQ
    {
        private readonly IObjectPool<IWrapperModelMQ> objectPool;
        private readonly IConnectionMQFactory factoryOwner;

        private IConnection connection{ get; set; }

        public ConnectionMQ(IRabbitMQConfiguration configuration)
        {
            this.IsStrongTypeNames = configuration.IsStrongTypeNames();
            this.IncludeTypeDescription = configuration.IncludeTypeDescription();
            var factory = new ConnectionFactory()
            {
                HostName = configuration.GetRabbitMQServerName(),
                VirtualHost = configuration.GetRabbitMQVirtualHost(),
                UserName = configuration.GetRabbitMQUserName(),
                Password = configuration.GetRabbitMQPassword()
            };
            this.connection = factory.CreateConnection();

            // A channel is created only when the pool is empty and fewer than 100 exist, and each
            // wrapper is given this connection as its owner.
            this.objectPool = new ObjectPoolLazy<IWrapperModelMQ>(100, () =>
            {
                var channel = this.connection.CreateModel();
                return new WrapperModelMQ(channel, this);
            });
        }

        public ConnectionMQ(IRabbitMQConfiguration configuration, IConnectionMQFactory factory)
        : this (configuration)
        {
            this.factoryOwner = factory;
        }
        public bool IsStrongTypeNames { get; set; }

        public bool IncludeTypeDescription { get; set; }

        public IWrapperModelMQ GetChannel() => this.objectPool.Get();

        public void ReleaseChannel(IWrapperModelMQ channel)
        {
            this.objectPool.Release(channel);
        }

        /// <summary>
        /// False both when no connection object exists and after the connection has been closed.
        /// </summary>
        public bool IsAlive => this.connection?.IsOpen ?? false;

        #region IDisposable Support
        private bool disposedValue = false;

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {             
                disposedValue = true;

                if ( disposing )
                {
                    if ( this.factoryOwner == null )
                    {
                        this.DisposeInternal();
                    }
                    else
                    {
                        // Resetting the flag lets the same pooled instance be handed out and
                        // disposed again on its next use, each time going back to the factory.
                        factoryOwner.Free(this);
                        disposedValue = false;
                    }
                }
            }
        }

        /// <summary>
        /// Internal so the owning factory can close the connection for good without going through
        /// Dispose, which would only return it to the pool.
        /// </summary>
        internal void DisposeInternal()
        {
            this.connection.Close();
            this.connection.Dispose();
        }

        public void Dispose()
        {
            Dispose(true);
        }
        #endregion
    }
}
