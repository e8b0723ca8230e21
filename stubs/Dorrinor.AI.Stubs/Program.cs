// 替身服务（stand-in）的独立进程入口：dotnet run --project stubs/Dorrinor.AI.Stubs -- http://127.0.0.1:11434
using Dorrinor.AI.Stubs;

var url = args.Length > 0 ? args[0] : "http://127.0.0.1:11434";
if (!new Uri(url).IsLoopback)
{
    throw new ArgumentException("替身服务只监听 127.0.0.1", nameof(args));
}

var app = await StandIn.StartAsync(url);
Console.WriteLine($"stand-in listening on {string.Join(", ", app.Urls)}");
await app.WaitForShutdownAsync();
