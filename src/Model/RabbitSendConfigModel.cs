/*
 * Send-side configuration that adds only a parameterless constructor to RabbitConfigModel.
 */
namespace RabbitMQ.Core.Model
{
    public class RabbitSendConfigModel : RabbitConfigModel
    {
        public RabbitSendConfigModel()
        {

        }
    }
}
