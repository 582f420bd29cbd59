// The README's example: a caller that serves ICalculator with an RpcWorker and calls it through an
// RpcInterceptor proxy, with the two numbers given on the command line.
using Castle.DynamicProxy;
using Microservices.Server.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using RabbitMQ.Core;
using RabbitMQ.Core.Contracts;
using RabbitMQ.Core.Extension;
using RabbitMQ.Core.Interceptors;

var settings = new JsonSerializerSettings();
JsonConvert.DefaultSettings = () => settings;
var configuration = new ConfigurationBuilder()
    .AddInMemoryCollection(new Dictionary<string, string>
    {
        ["RabbitMQ:ServerNameMQ"] = "localhost",
        ["RabbitMQ:VirtualHostMQ"] = "/",
        ["RabbitMQ:UserNameMQ"] = "guest",
        ["RabbitMQ:PasswordMQ"] = "guest",
    })
    .Build();
using var provider = new ServiceCollection()
    .AddSingleton<IRabbitMQConfiguration>(new RabbitMQConfiguration(configuration))
    .AddSingleton<IConnectionMQFactory, ConnectionMQFactory>()
    .BuildServiceProvider();
var rabbitMQ = provider.GetRequiredService<IRabbitMQConfiguration>();
var add = typeof(ICalculator).GetMethod(nameof(ICalculator.Add));

using (var connection = provider.GetRequiredService<IConnectionMQFactory>().CreateConnectionMQ())
{
    // StartWorker comes before the proxy call, so the queue already has a consumer when the
    // request is sent. The queue name is built from the interface name, the method name and its
    // parameters, which ties this worker to Add(int, int) alone.
    new RpcWorker().StartWorker(connection, rabbitMQ.GetRabbitMQQueueName(nameof(ICalculator), add.Name, add.GetParameters()), message =>
    {
        // The body is read as an array of RpcValueDescription with one entry per argument, in
        // order, and each entry is turned back into an int. A body with fewer than two entries
        // makes values[1] throw.
        var values = JsonConvert.DeserializeObject<RpcValueDescription[]>(message.Body)
            .Select(v => (int)v.FromRpcValueDescription(typeof(int), rabbitMQ.IncludeTypeDescription()))
            .ToArray();
        var sum = new Calculator().Add(values[0], values[1]);
        return JsonConvert.SerializeObject(sum.ToRpcValueDescription(connection.IsStrongTypeNames, connection.IncludeTypeDescription));
    });

    // The proxy has no target, so every call on calculator, Dispose included, goes to the
    // interceptor and no Calculator runs in this process.
    var calculator = new ProxyGenerator().CreateInterfaceProxyWithoutTarget<ICalculator>(new RpcInterceptor<ICalculator>(provider));
    // Both arguments are required: a missing one throws IndexOutOfRangeException and a non-numeric
    // one throws FormatException. With 2 and 3, the worker adds them to 5.
    Console.WriteLine($"{args[0]} + {args[1]} = {calculator.Add(int.Parse(args[0]), int.Parse(args[1]))}");
}

public interface ICalculator : IDisposable
{
    int Add(int a, int b);
}

public class Calculator : ICalculator
{
    public int Add(int a, int b) => a + b;

    public void Dispose()
    {
    }
}
