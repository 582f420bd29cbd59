namespace RabbitMQ.Core.Model
{
    /// <summary>
    /// Each value picks how the receive loop settles a delivery: ack, nack with requeue, or nack
    /// without.
    /// </summary>
    public enum ProcessingResultsEnum
    {
        /// <summary>
        /// 成功
        /// </summary>
        Accept,

        /// <summary>
        /// 让队列重新接收
        /// </summary>
        Retry,

        /// <summary>
        /// 将消息移至@deadletterqueue
        /// </summary>
        Reject
    }
}
