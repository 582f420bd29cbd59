namespace RabbitMQ.Core.Model
{
    /// <summary>
    /// Broker, exchange and queue settings shared by the send and receive config models.
    /// </summary>
    public class RabbitConfigModel
    {
        public string IP { get; set; }
        public int Port { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string VirtualHost { get; set; }
        public string Exchange { get; set; }
        public ExchangeTypeEnum ExchangeType { get; set; }
        public string QueueName { get; set; }
        public string RoutingKey { get; set; } = "";
        public bool DurableQueue { get; set; }
        public bool DurableMessage { get; set; }
    }
}
