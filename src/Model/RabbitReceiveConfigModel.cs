/*
 * Receive-side configuration that adds only a parameterless constructor to RabbitConfigModel.
 */
namespace RabbitMQ.Core.Model
{
    /// <summary>
    /// 消息队列接收配置
    /// </summary>
    public class RabbitReceiveConfigModel : RabbitConfigModel
    {
        public RabbitReceiveConfigModel()
        {
        }
    }
}
