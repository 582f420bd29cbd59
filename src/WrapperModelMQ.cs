using RabbitMQ.Client;
using RabbitMQ.Core.Contracts;

namespace RabbitMQ.Core
{
    /// <summary>
    /// A pooled channel; disposing it hands it back to its connection, still open.
    /// </summary>
    public class WrapperModelMQ : IWrapperModelMQ
    {
        public WrapperModelMQ(IModel model, IConnectionMQ connectionMQ)
        {
            this.Model = model;
            this.ConnectionMQ = connectionMQ;
        }

        public IModel Model { get; }

        public IConnectionMQ ConnectionMQ { get; }

        public void Dispose()
        {
            this.ConnectionMQ.ReleaseChannel(this);
        }
    }
}
