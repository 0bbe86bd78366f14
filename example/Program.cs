// 启动示例：承担后端的那部分工作（配置、依赖扫描），运行第一个参数指定的任务（send、broadcast 或 topic），
// 推送消息从命令行绑定（--Message:DeviceToken=… --Message:Title=…），打印推送结果。
using Furion.DependencyInjection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using RenneVik.PushMessage.Oppo.Service;
using RenneVik.PushMessage.Service;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

// CreateApplicationBuilder also loads command-line arguments into configuration, which is how
// --Message:… switches reach the Message section read below.
HostApplicationBuilder builder = Host.CreateApplicationBuilder(args);
// Scanning PushService's assembly registers the service interfaces as scoped, so the service is
// resolved from a scope rather than from host.Services.
builder.Services.AddDependencyScan(typeof(PushService).Assembly);
using IHost host = builder.Build();
using IServiceScope scope = host.Services.CreateScope();
IPushService pushService = scope.ServiceProvider.GetRequiredService<IPushService>();
// With no Message keys on the command line, Get returns null and an empty message is sent instead.
UnifiedPushMessage message = builder.Configuration.GetSection("Message").Get<UnifiedPushMessage>() ?? new UnifiedPushMessage();

// Only the first argument selects the task; a missing or unknown one throws before any message is
// sent.
PushResult result = args.FirstOrDefault() switch
{
    "send" => await pushService.SendAsync(message),
    "broadcast" => await pushService.SendBroadcastAsync(message),
    "topic" => await pushService.SendTopicAsync(message),
    _ => throw new ArgumentException("第一个参数应为 send、broadcast 或 topic")
};

// Enums print as names (for example OppoPush), and non-ASCII text such as Chinese error messages
// is written unescaped.
Console.WriteLine(JsonSerializer.Serialize(result, new JsonSerializerOptions
{
    WriteIndented = true,
    Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    Converters = { new JsonStringEnumConverter() }
}));
