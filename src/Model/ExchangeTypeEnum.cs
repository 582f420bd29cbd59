/*
 * Exchange kinds; lowercase names are passed as the AMQP type string.
 */
namespace RabbitMQ.Core.Model
{
    public enum ExchangeTypeEnum
    {
        fanout = 1,
        direct =2,
        topic = 3,
        headers = 4
    }
}
