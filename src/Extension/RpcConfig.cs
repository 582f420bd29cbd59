/*
 * RPC options; RpcInterceptor copies RESPONSE_TIMEOUT, default 60000, onto each client.
 */
namespace RabbitMQ.Core.Extension
{
  public class RpcConfig
  {
    public int RESPONSE_TIMEOUT { get; set; } = 60000;
  }
}
