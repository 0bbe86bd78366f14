/*
 * Exercises the OPPO push service end to end over real HTTP against a local server started
 * in-process. StartAsync launches OppoPushStandIn on a free port and wires up an IPushService the
 * way the host does, pointing its configuration at that server. The server writes one line per
 * accepted message into _received, and LastReceived parses the last line back into kind, message
 * ID and JSON body. BuildAsync sends a broadcast and returns that body, so the later theories can
 * check how each message field is mapped into the request JSON.
 */
using Furion.DependencyInjection;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using RenneVik.Enums;
using RenneVik.PushMessage.Oppo.Service;
using RenneVik.PushMessage.Service;
using System.Text.Json.Nodes;
using Xunit;

namespace RenneVik.PushMessage.Oppo.Tests
{
    /// <summary>
    /// 按后端的方式组装 PushService（配置、依赖扫描、作用域），对接本机启动的 OPPO 推送平台替代服务
    /// </summary>
    public class PushServiceTests
    {
        /// <summary>
        /// xUnit creates a new instance of this class for every test, so each test starts with an
        /// empty writer; the local server appends one line here per accepted message.
        /// </summary>
        private readonly StringWriter _received = new StringWriter();

        /// <summary>
        /// 启动替代服务并从作用域取得推送服务；settings 覆盖 Push:OppoPush 下的演示配置
        /// </summary>
        private async Task<IPushService> StartAsync(int tokenLifetime = 3600, params (string Key, string? Value)[] settings)
        {
            // Port 0 lets the OS pick a free port, and Urls then reports the bound address. The
            // server accepts only client id "key" and secret "secret", and tokenLifetime sets how
            // many seconds its tokens stay valid.
            WebApplication standIn = OppoPushStandIn.Build(["--urls=http://127.0.0.1:0", "--AppKey=key", "--MasterSecret=secret", $"--TokenLifetime={tokenLifetime}"], _received);
            await standIn.StartAsync();
            // The declarative client's base address and ApiUrl both point at the local server, and
            // AppKey and MasterSecret match its start arguments, so authentication succeeds unless
            // a test overrides them.
            Dictionary<string, string?> configuration = new Dictionary<string, string?>
            {
                ["HttpRemote:BaseAddress"] = standIn.Urls.First(),
                ["Push:OppoPush:Enabled"] = "true",
                ["Push:OppoPush:AppKey"] = "key",
                ["Push:OppoPush:MasterSecret"] = "secret",
                ["Push:OppoPush:ApiUrl"] = standIn.Urls.First()
            };
            // Overrides are written after the defaults, so a pair such as ("MasterSecret",
            // "wrong") replaces the existing key instead of adding a new one.
            foreach ((string key, string? value) in settings)
            {
                configuration["Push:OppoPush:" + key] = value;
            }
            // No host is built here, so the configuration is registered by hand; it must be
            // registered as IConfiguration because AddDependencyScan's proxy factory resolves it
            // from the container.
            IServiceProvider provider = new ServiceCollection()
                .AddLogging()
                .AddSingleton<IConfiguration>(new ConfigurationBuilder().AddInMemoryCollection(configuration).Build())
                .AddDependencyScan(typeof(PushService).Assembly)
                .BuildServiceProvider();
            // The scanned services are registered as scoped, so the service is taken from a new
            // scope rather than from the root provider.
            return provider.CreateScope().ServiceProvider.GetRequiredService<IPushService>();
        }

        /// <summary>
        /// 替代服务收到的最后一条消息：类型、消息ID、消息体
        /// </summary>
        private (string Kind, string MessageId, JsonObject Body) LastReceived()
        {
            // Each line has the form "kind messageId json". Splitting on the first two spaces only
            // keeps spaces inside the JSON intact, and TrimEnd drops the final newline so that
            // [^1] is the last message and not an empty string. For example, "unicast ab12 {…}"
            // gives ("unicast", "ab12", that object). If nothing was logged, parts has a single
            // element and parts[1] throws.
            string[] parts = _received.ToString().TrimEnd().Split('\n')[^1].Split(' ', 3);
            return (parts[0], parts[1], JsonNode.Parse(parts[2])!.AsObject());
        }

        /// <summary>
        /// 先广播再取替代服务收到的消息体
        /// </summary>
        private async Task<JsonObject> BuildAsync(UnifiedPushMessage message, params (string Key, string? Value)[] settings)
        {
            // A broadcast is used because the server demands target_value only for unicast, so
            // messages without any device token still get through.
            IPushService service = await StartAsync(3600, settings);
            // Asserting success first ensures that the last logged line belongs to this message.
            Assert.True((await service.SendBroadcastAsync(message)).Success);
            return LastReceived().Body;
        }

        [Fact]
        public async Task SendReachesOneDevice()
        {
            IPushService service = await StartAsync();
            PushResult result = await service.SendAsync(new UnifiedPushMessage { DeviceToken = "d1", Title = "Hi", Body = "Text" });
            (string kind, string messageId, _) = LastReceived();
            Assert.True(result.Success);
            // The ID logged by the server must equal the returned MessageId, which shows that the
            // result was taken from the platform response.
            Assert.Equal(("unicast", messageId, "d1"), (kind, result.MessageId, result.DeviceToken));
        }

        [Fact]
        public async Task BroadcastReachesAll()
        {
            IPushService service = await StartAsync();
            PushResult result = await service.SendBroadcastAsync(new UnifiedPushMessage { Title = "Hi", Body = "Text" });
            (string kind, string messageId, _) = LastReceived();
            Assert.True(result.Success);
            // A broadcast needs no device token; only the kind and the message ID are compared
            // with what the server recorded.
            Assert.Equal(("broadcast", messageId), (kind, result.MessageId));
        }

        [Fact]
        public async Task TopicIsUnsupported()
        {
            IPushService service = await StartAsync();
            PushResult result = await service.SendTopicAsync(new UnifiedPushMessage { Topic = "news" });
            // The test expects topic sends to fail with UNSUPPORTED_PLATFORM even though the
            // server is running; TargetFollowsPrecedence shows that a topic can still be targeted
            // through a broadcast.
            Assert.Equal("UNSUPPORTED_PLATFORM", result.ErrorCode);
        }

        [Fact]
        public async Task DisabledServiceSendsNothing()
        {
            IPushService service = await StartAsync(3600, ("Enabled", "false"));
            UnifiedPushMessage message = new UnifiedPushMessage { DeviceToken = "d1" };
            Assert.Equal("SERVICE_DISABLED", (await service.SendAsync(message)).ErrorCode);
            Assert.Equal("SERVICE_DISABLED", (await service.SendBroadcastAsync(message)).ErrorCode);
            // The empty log shows that neither call delivered a message. Token requests are never
            // logged, so this does not show whether one was made.
            Assert.Equal("", _received.ToString());
        }

        [Theory]
        [InlineData("AppKey", "")]
        [InlineData("MasterSecret", "")]
        [InlineData("ApiUrl", "")]
        [InlineData("MasterSecret", "wrong")]
        public async Task MissingOrRefusedCredentialsFailAuth(string key, string value)
        {
            // Empty AppKey, MasterSecret or ApiUrl, and a secret the server refuses with 401, all
            // give AUTH_FAILED for both send kinds.
            IPushService service = await StartAsync(3600, (key, value));
            UnifiedPushMessage message = new UnifiedPushMessage { DeviceToken = "d1", Title = "Hi" };
            Assert.Equal("AUTH_FAILED", (await service.SendAsync(message)).ErrorCode);
            Assert.Equal("AUTH_FAILED", (await service.SendBroadcastAsync(message)).ErrorCode);
        }

        [Fact]
        public async Task RejectedMessageReportsThePlatformCode()
        {
            IPushService service = await StartAsync();
            // A unicast without DeviceToken is still sent, and the server answers with code 10003
            // in a 200 response. The test expects that numeric code as a string in ErrorCode and
            // the platform text as ErrorMessage.
            PushResult send = await service.SendAsync(new UnifiedPushMessage { Title = "Hi" });
            // A Data message with no CustomData leaves the server with neither a notification nor
            // a payload, so it answers 10004.
            PushResult broadcast = await service.SendBroadcastAsync(new UnifiedPushMessage { MessageType = PushMessageType.Data });
            Assert.False(send.Success);
            Assert.Equal("10003", send.ErrorCode);
            Assert.Equal("unicast needs a target_value", send.ErrorMessage);
            Assert.False(broadcast.Success);
            Assert.Equal("10004", broadcast.ErrorCode);
        }

        [Fact]
        public async Task RefusedTokenGivesStatusName()
        {
            // With a lifetime of 0 the token expires as soon as it is issued, so the server's
            // expiry <= now check rejects it with HTTP 401 and code 11.
            IPushService service = await StartAsync(tokenLifetime: 0);
            PushResult result = await service.SendAsync(new UnifiedPushMessage { DeviceToken = "d1", Title = "Hi" });
            Assert.False(result.Success);
            // On a non-success HTTP status, the test expects the status name as ErrorCode and the
            // raw response body as ErrorMessage, not the platform code.
            Assert.Equal("Unauthorized", result.ErrorCode);
            Assert.Equal(result.RawResponse, result.ErrorMessage);
            Assert.Contains("auth-token", result.ErrorMessage);
        }

        /// <summary>
        /// The rows fix the precedence DeviceToken &gt; DeviceTokens &gt; Topic: target_type 2 with
        /// the single token, 3 with the list joined by commas, and 5 with the topic. When none is
        /// set, the type is 1 with an empty target_value. For example, row two sends d2 and d3 and
        /// expects target_value "d2,d3".
        /// </summary>
        [Theory]
        [InlineData("d1", "d2,d3", "news", 2, "d1")]
        [InlineData(null, "d2,d3", "news", 3, "d2,d3")]
        [InlineData(null, null, "news", 5, "news")]
        [InlineData(null, null, null, 1, "")]
        public async Task TargetFollowsPrecedence(string? deviceToken, string? deviceTokens, string? topic, int targetType, string targetValue)
        {
            JsonObject body = await BuildAsync(new UnifiedPushMessage
            {
                DeviceToken = deviceToken,
                DeviceTokens = deviceTokens?.Split(',').ToList(),
                Topic = topic,
                Title = "Hi"
            });
            Assert.Equal(targetType, (int)body["target_type"]!);
            Assert.Equal(targetValue, (string?)body["target_value"]);
        }

        /// <summary>
        /// Notification yields only a notification part with notify_type 1, Data only a
        /// pass_through part, and Transparent both parts with notify_type 2.
        /// </summary>
        [Theory]
        [InlineData(PushMessageType.Notification, true, false, 1)]
        [InlineData(PushMessageType.Data, false, true, 0)]
        [InlineData(PushMessageType.Transparent, true, true, 2)]
        public async Task PartsFollowMessageType(PushMessageType type, bool notification, bool passThrough, int notifyType)
        {
            // Topic makes the broadcast valid for every type; TimeToLive and OnlyOnline are set to
            // check how they reach pass_through.
            JsonObject body = await BuildAsync(new UnifiedPushMessage
            {
                Topic = "news",
                MessageType = type,
                TimeToLive = 60,
                OnlyOnline = true,
                CustomData = new Dictionary<string, object> { ["orderId"] = 42 }
            });
            Assert.Equal(notification, body.ContainsKey("notification"));
            Assert.Equal(passThrough, body.ContainsKey("pass_through"));
            if (notification)
            {
                Assert.Equal(notifyType, (int)body["notification"]!["config"]!["notify_type"]!);
            }
            if (passThrough)
            {
                // CustomData is expected as a JSON string, OnlyOnline true as is_offline false,
                // and TimeToLive 60 copied unchanged as offline_ttl.
                Assert.Equal("{\"orderId\":42}", (string?)body["pass_through"]!["payload"]);
                Assert.Equal((false, 60), ((bool)body["pass_through"]!["is_offline"]!, (int)body["pass_through"]!["offline_ttl"]!));
            }
        }

        [Fact]
        public async Task ConfigComesFromMessageAndExtras()
        {
            JsonObject body = await BuildAsync(new UnifiedPushMessage
            {
                Title = "Hi",
                Body = "Text",
                Priority = 1,
                TimeToLive = 60,
                Sound = "ding",
                Badge = 3,
                ClickAction = "https://example.org/a",
                Extras = new Dictionary<string, object>
                {
                    ["icon"] = "i.png", ["color"] = "#fff", ["vibrate"] = "true", ["lights"] = true, ["group"] = "g", ["category"] = "c"
                }
            });
            JsonNode config = body["notification"]!["config"]!;
            Assert.Equal(("Hi", "Text"), ((string?)body["notification"]!["title"], (string?)body["notification"]!["content"]));
            // Priority 1 is expected to become importance 4 (3 by default), and TimeToLive 60 to
            // become timeout 60000, so the notification timeout is in milliseconds while
            // offline_ttl stays in seconds.
            Assert.Equal((4, 60000, "ding", 3), ((int)config["importance"]!, (int)config["timeout"]!, (string?)config["sound"], (int)config["badge"]!));
            Assert.Equal("https://example.org/a", (string?)config["click_action"]!["url"]);
            Assert.Equal(("i.png", "#fff", "g", "c"), ((string?)config["icon"], (string?)config["color"], (string?)config["group"], (string?)config["category"]));
            // The vibrate extra given as the string "true" and the lights extra given as a bool
            // must both arrive as JSON booleans.
            Assert.True((bool)config["vibrate"]! && (bool)config["lights"]!);
        }

        [Fact]
        public async Task DefaultsLeaveOptionalFieldsOut()
        {
            // ScheduleTime 0 counts as unset, so no time_to_send is sent.
            JsonObject body = await BuildAsync(new UnifiedPushMessage { Title = "Hi", ScheduleTime = 0 });
            JsonNode config = body["notification"]!["config"]!;
            // When sound, group and channel_id are unset they become "default", and importance
            // becomes 3.
            Assert.Equal((3, "default", "default", "default"), ((int)config["importance"]!, (string?)config["sound"], (string?)config["group"], (string?)config["channel_id"]));
            // A zero Badge, no ClickAction and no icon, color, vibrate or lights extras leave
            // those keys out entirely, rather than sending nulls or zeros.
            foreach (string key in new[] { "badge", "click_action", "icon", "color", "vibrate", "lights" })
            {
                Assert.False(config.AsObject().ContainsKey(key), key);
            }
            // msg_id appears only with a MessageId, time_to_send only with a nonzero ScheduleTime,
            // and app_id only with the AppId setting.
            foreach (string key in new[] { "msg_id", "time_to_send", "app_id" })
            {
                Assert.False(body.ContainsKey(key), key);
            }
        }

        [Fact]
        public async Task IdentifiersScheduleAndAppIdAreSentWhenSet()
        {
            JsonObject body = await BuildAsync(new UnifiedPushMessage { Title = "Hi", MessageId = "m1", ScheduleTime = 1700000000000 }, ("AppId", "app"));
            // MessageId is expected in both msg_id and stats_tag, the schedule time passes through
            // as a long, and the AppId setting appears as app_id.
            Assert.Equal(("m1", "m1", 1700000000000L, "app"), ((string?)body["msg_id"], (string?)body["stats_tag"], (long)body["time_to_send"]!, (string?)body["app_id"]));
        }
    }
}
