namespace RabbitMQ.Core.Contracts
{
    public interface IConnectionMQFactory
    {
        IConnectionMQ CreateConnectionMQ();

        void Free(IConnectionMQ connection);
    }
}
