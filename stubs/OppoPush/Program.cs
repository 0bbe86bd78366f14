// OPPO 推送平台的替代实现（stand-in）：真实平台在此处无法访问，这里只有本模块调用的三个接口：
// 发放 OAuth2 令牌、单推与广播（校验令牌和消息后返回新的消息ID），不存储、不下发到设备。
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

OppoPushStandIn.Build(args, Console.Out).Run();

/// <summary>
/// OPPO推送平台替代服务
/// </summary>
public static class OppoPushStandIn
{
    /// <summary>
    /// 构建替代服务，接受的消息每条写一行日志
    /// </summary>
    /// <param name="args">命令行参数（--urls、AppKey、MasterSecret、TokenLifetime）</param>
    /// <param name="log">日志输出</param>
    /// <returns>Web应用</returns>
    public static WebApplication Build(string[] args, TextWriter log)
    {
        WebApplication app = WebApplication.CreateBuilder(args).Build();
        ConcurrentDictionary<string, DateTime> tokens = new ConcurrentDictionary<string, DateTime>();

        app.MapPost("/oauth2/v1/token", async (HttpRequest request) =>
        {
            IFormCollection form = await request.ReadFormAsync();
            if (form["grant_type"] != "client_credentials" || form["client_id"] != app.Configuration["AppKey"]
                || form["client_secret"] != app.Configuration["MasterSecret"])
            {
                return Results.Json(new { error = "invalid_client" }, statusCode: 401);
            }
            int lifetime = app.Configuration.GetValue("TokenLifetime", 3600);
            string token = Guid.NewGuid().ToString("N");
            tokens[token] = DateTime.UtcNow.AddSeconds(lifetime);
            return Results.Json(new { access_token = token, token_type = "Bearer", expires_in = lifetime, scope = "push" });
        });

        IResult Accept(string kind, HttpRequest request, JsonObject message)
        {
            if (!tokens.TryGetValue(request.Headers["auth-token"].ToString(), out DateTime expiry) || expiry <= DateTime.UtcNow)
            {
                return Results.Json(new { code = 11, message = "invalid auth-token" }, statusCode: 401);
            }
            if (kind == "unicast" && string.IsNullOrEmpty((string?)message["target_value"]))
            {
                return Results.Json(new { code = 10003, message = "unicast needs a target_value" });
            }
            if (message["notification"] == null && string.IsNullOrEmpty((string?)message["pass_through"]?["payload"]))
            {
                return Results.Json(new { code = 10004, message = "message needs a notification or a pass_through payload" });
            }
            string messageId = Guid.NewGuid().ToString("N");
            lock (log)
            {
                log.WriteLine($"{kind} {messageId} {message.ToJsonString()}");
            }
            return Results.Json(new { code = 0, message = "success", data = new { messageId } });
        }

        app.MapPost("/server/v1/message/notification/unicast", (HttpRequest request, JsonObject message) => Accept("unicast", request, message));
        app.MapPost("/server/v1/message/notification/broadcast", (HttpRequest request, JsonObject message) => Accept("broadcast", request, message));
        return app;
    }
}
