/*
 * Sends OPPO push notifications and broadcasts built from a unified push message, converting each
 * outcome into a PushResult instead of throwing. Every send first checks the configured Enabled
 * flag, then requests a fresh access token with a client-credentials form post, maps the unified
 * message into a nested dictionary payload, and posts it through the declarative OPPO client. An
 * HTTP 200 response is parsed as JSON and counts as success when its code is 0; any other status
 * becomes a failure named after the status. Configuration is read once per instance, and topic
 * sends return an unsupported result without contacting OPPO.
 */
using RenneVik.Enums;
using RenneVik.PushMessage.Config;
using RenneVik.PushMessage.Oppo.Api;
using RenneVik.PushMessage.Oppo.Response;
using RenneVik.PushMessage.Service;
using Furion.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Configuration;
using System.Text.Json;

namespace RenneVik.PushMessage.Oppo.Service
{
    /// <summary>
    /// OPPO推送服务实现
    /// </summary>
    /// <remarks>
    /// 通过OPPO远程服务接口发送推送消息
    /// </remarks>
    public class PushService(IConfiguration configuration,IOppoPushService service,ILogger<PushService> logger) : IPushService, IScoped, IPrivateDependency
    {
        /// <summary>
        /// Read once when the scoped instance is created; a missing "Push:OppoPush" section yields
        /// a default OppoPushConfig, so later checks of Enabled, AppKey and the other settings run
        /// against defaults rather than null.
        /// </summary>
        private readonly OppoPushConfig _config = configuration.GetSection("Push:OppoPush").Get<OppoPushConfig>() ?? new OppoPushConfig();
        private readonly ILogger _logger = logger;
        private readonly IOppoPushService _service = service;               


        /// <summary>
        /// 推送平台类型
        /// </summary>
        public PushPlatform Platform => PushPlatform.OppoPush;
        
        /// <summary>
        /// 发送单个设备推送消息
        /// </summary>
        /// <param name="message">统一推送消息</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>推送结果</returns>
        public async Task<PushResult> SendAsync(UnifiedPushMessage message, CancellationToken cancellationToken = default)
        {
            // Checked before any token request, so a disabled service makes no HTTP calls and
            // reports SERVICE_DISABLED with the caller's device token.
            if (!_config.Enabled)
            {
                return new PushResult
                {
                    Success = false,
                    DeviceToken = message.DeviceToken,
                    ErrorCode = "SERVICE_DISABLED",
                    ErrorMessage = "OPPO推送服务未启用",
                    Platform = Platform
                };
            }

            // Token retrieval, payload building and sending share this block; BuildOppoMessage
            // logs and rethrows, so its errors (including a null message) end up in the catch
            // below as OPPO_ERROR.
            try
            {
                // 获取OPPO认证令牌
                string? oppoAuthToken = await GetOppoAuthTokenAsync(cancellationToken);
                // GetOppoAuthTokenAsync has already logged the cause and returns null for every
                // failure, including a blank token, so this check turns any of them into
                // AUTH_FAILED.
                if (string.IsNullOrEmpty(oppoAuthToken))
                {
                    return new PushResult
                    {
                        Success = false,
                        DeviceToken = message.DeviceToken,
                        ErrorCode = "AUTH_FAILED",
                        ErrorMessage = "OPPO推送认证失败",
                        Platform = Platform
                    };
                }

                // 构建OPPO推送消息
                object oppoMessage = BuildOppoMessage(message);
                
                // 发送推送请求
                using HttpResponseMessage response = await _service.SendNotificationAsync(
                    oppoAuthToken,
                    oppoMessage,
                    cancellationToken);

                PushResult result = new PushResult
                {
                    Platform = Platform
                };

                // The body is kept as RawResponse whatever the status code, so callers can inspect
                // it even when parsing or the status check marks the send as failed.
                string jsonContent = await response.Content.ReadAsStringAsync(cancellationToken);
                result.RawResponse = jsonContent;

                // Exactly 200 is required here; any other status, including other 2xx codes, takes
                // the else branch, where for example 401 gives ErrorCode "Unauthorized" and the
                // body becomes ErrorMessage.
                if (response.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    OppoResponse? oppoResponse = JsonSerializer.Deserialize<OppoResponse>(await response.Content.ReadAsStringAsync(cancellationToken));
                    // Success needs a parsed code of 0; a body of "null" leaves oppoResponse null,
                    // so Success is false and ErrorCode stays null, while malformed JSON throws
                    // and is reported as OPPO_ERROR.
                    result.Success = oppoResponse?.Code == 0;
                    result.MessageId = oppoResponse?.Data?.MessageId;
                    if (!result.Success)
                    {
                        // The numeric OPPO code is copied as text, e.g. a code of 11 becomes "11",
                        // together with OPPO's own message.
                        result.ErrorCode = oppoResponse?.Code.ToString();
                        result.ErrorMessage = oppoResponse?.Message;
                    }
                }
                else
                {
                    result.Success = false;
                    result.ErrorCode = response.StatusCode.ToString();
                    result.ErrorMessage = await response.Content.ReadAsStringAsync(cancellationToken);
                }

                // Set after both branches so every result produced in the try block carries the
                // target device token.
                result.DeviceToken = message.DeviceToken;
                return result;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "OPPO推送失败");
                return new PushResult
                {
                    Success = false,
                    DeviceToken = message.DeviceToken,
                    ErrorCode = "OPPO_ERROR",
                    ErrorMessage = $"OPPO推送错误: {ex.Message}",
                    Platform = Platform
                };
            }
        }
        
        /// <summary>
        /// 发送单个主题推送
        /// </summary>
        /// <param name="message">统一推送消息</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>推送结果</returns>
        public Task<PushResult> SendTopicAsync(UnifiedPushMessage message, CancellationToken cancellationToken = default)
        {
            // Returns at once without checking Enabled or fetching a token, so topic sends are
            // reported as unsupported even when the service is enabled.
            return Task.FromResult(new PushResult
            {
                Success = false,
                ErrorCode = "UNSUPPORTED_PLATFORM",
                ErrorMessage = $"不支持的推送平台: {Platform}",
                Platform = Platform
            });
        }

        /// <summary>
        /// 发送广播
        /// </summary>
        /// <param name="message">统一推送通知</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>推送结果</returns>
        public async Task<PushResult> SendBroadcastAsync(UnifiedPushMessage message, CancellationToken cancellationToken = default)
        {
            // Broadcast results never set DeviceToken, unlike SendAsync, because no single device
            // is targeted.
            if (!_config.Enabled)
            {
                return new PushResult
                {
                    Success = false,
                    ErrorCode = "SERVICE_DISABLED",
                    ErrorMessage = "OPPO推送服务未启用",
                    Platform = PushPlatform.OppoPush
                };
            }

            try
            {
                // 获取OPPO认证令牌
                string? oppoAuthToken = await GetOppoAuthTokenAsync(cancellationToken);
                // The same null check as SendAsync; a whitespace token is already rejected inside
                // GetOppoAuthTokenAsync, so both forms behave alike.
                if (string.IsNullOrWhiteSpace(oppoAuthToken))
                {
                    return new PushResult
                    {
                        Success = false,
                        ErrorCode = "AUTH_FAILED",
                        ErrorMessage = "OPPO推送认证失败",
                        Platform = PushPlatform.OppoPush
                    };
                }

                // 构建OPPO推送消息
                object oppoMessage = BuildOppoMessage(message);
                
                // 发送广播推送
                using HttpResponseMessage response = await _service.BroadcastAsync(
                    oppoAuthToken,
                    oppoMessage,
                    cancellationToken);

                PushResult result = new PushResult
                {
                    Platform = PushPlatform.OppoPush
                };

                string jsonContent = await response.Content.ReadAsStringAsync(cancellationToken);
                result.RawResponse = jsonContent;

                // Same response handling as SendAsync: exact 200, JSON code 0 for success, the
                // status name as ErrorCode otherwise.
                if (response.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    OppoResponse? oppoResponse = JsonSerializer.Deserialize<OppoResponse>(await response.Content.ReadAsStringAsync(cancellationToken));
                    result.Success = oppoResponse?.Code == 0;
                    result.MessageId = oppoResponse?.Data?.MessageId;
                    if (!result.Success)
                    {
                        result.ErrorCode = oppoResponse?.Code.ToString();
                        result.ErrorMessage = oppoResponse?.Message;
                    }
                }
                else
                {
                    result.Success = false;
                    result.ErrorCode = response.StatusCode.ToString();
                    result.ErrorMessage = await response.Content.ReadAsStringAsync(cancellationToken);
                }

                return result;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "OPPO广播失败");
                return new PushResult
                {
                    Success = false,
                    ErrorCode = "OPPO_ERROR",
                    ErrorMessage = $"OPPO广播错误: {ex.Message}",
                    Platform = PushPlatform.OppoPush
                };
            }
        }
        
        /// <summary>
        /// 获取OPPO认证令牌
        /// </summary>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>认证令牌，失败返回null</returns>
        private async Task<string?> GetOppoAuthTokenAsync(CancellationToken cancellationToken = default)
        {
            // All failure paths here, thrown or not, return null after logging, so callers see one
            // outcome and report AUTH_FAILED.
            try
            {
                // 验证配置
                if (string.IsNullOrWhiteSpace(_config.AppKey))
                {
                    _logger.LogError("获取OPPO认证令牌失败：应用密钥未配置");
                    return null;
                }

                if (string.IsNullOrWhiteSpace(_config.MasterSecret))
                {
                    _logger.LogError("获取OPPO认证令牌失败：主密钥未配置");
                    return null;
                }

                // A blank ApiUrl stops token retrieval even though the request address comes from
                // the client interface.
                if (string.IsNullOrWhiteSpace(_config.ApiUrl))
                {
                    _logger.LogError("获取OPPO认证令牌失败：API地址未配置");
                    return null;
                }

                // Form fields for the client-credentials grant, with AppKey as client_id and
                // MasterSecret as client_secret, sent with the form-urlencoded content type passed
                // below.
                Dictionary<string,string> authInfo = new Dictionary<string,string>()
                {
                    { "grant_type", "client_credentials" },
                    { "client_id", _config.AppKey },
                    { "client_secret", _config.MasterSecret }
                };

                // 请求OPPO认证令牌
                using HttpResponseMessage response = await _service.GetTokenAsync(
                    authInfo,
                    "application/x-www-form-urlencoded",
                    cancellationToken);

                // Any 2xx status passes this check, which is looser than the exact 200 required by
                // the send methods.
                if (!response.IsSuccessStatusCode)
                {
                    _logger.LogError("OPPO认证令牌获取失败，状态码: {StatusCode}, 响应: {Response}", 
                        response.StatusCode, await response.Content.ReadAsStringAsync(cancellationToken));
                    return null;
                }

                string jsonContent = await response.Content.ReadAsStringAsync(cancellationToken);
                // Invalid JSON throws here and is caught below; valid JSON without an access token
                // is logged with the raw body and returns null.
                OppoTokenResponse? tokenResponse = JsonSerializer.Deserialize<OppoTokenResponse>(jsonContent);

                if (tokenResponse == null || string.IsNullOrWhiteSpace(tokenResponse.AccessToken))
                {
                    _logger.LogError("OPPO认证令牌响应解析失败: {Response}", jsonContent);
                    return null;
                }

                // Expiry is only logged; the token is not stored, so each send or broadcast
                // requests a new one.
                _logger.LogDebug("OPPO认证令牌获取成功，有效期: {ExpiresIn}秒, 令牌类型: {TokenType}, 作用域: {Scope}", 
                    tokenResponse.ExpiresIn, tokenResponse.TokenType, tokenResponse.Scope);

                return tokenResponse.AccessToken;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "获取OPPO认证令牌失败");
                return null;
            }
        }
        
        /// <summary>
        /// 构建OPPO推送消息格式
        /// </summary>
        /// <param name="message">统一推送消息</param>
        /// <returns>OPPO推送消息对象</returns>
        private object BuildOppoMessage(UnifiedPushMessage message)
        {
            try
            {
                // Raised inside the try so the catch below logs it before rethrowing it to the
                // caller.
                if (message == null)
                {
                    throw new ArgumentNullException(nameof(message), "推送消息不能为空");
                }


                // 目标设备配置
                Dictionary<string, object> oppoMessage = new Dictionary<string, object>();
                
                // Targets are chosen in priority order: a single DeviceToken wins, then
                // DeviceTokens, then Topic, else everyone. For example, DeviceToken "a" with
                // DeviceTokens ["b","c"] gives type 2 and "a", while DeviceTokens alone gives type
                // 3 and "b,c".
                if (!string.IsNullOrWhiteSpace(message.DeviceToken))
                {
                    oppoMessage["target_type"] = 2; // 单设备
                    oppoMessage["target_value"] = message.DeviceToken;
                }
                else if (message.DeviceTokens != null && message.DeviceTokens.Count > 0)
                {
                    oppoMessage["target_type"] = 3; // 多设备
                    oppoMessage["target_value"] = string.Join(",", message.DeviceTokens);
                }
                else if (!string.IsNullOrWhiteSpace(message.Topic))
                {
                    oppoMessage["target_type"] = 5; // 主题
                    oppoMessage["target_value"] = message.Topic;
                }
                else
                {
                    oppoMessage["target_type"] = 1; // 全量
                    oppoMessage["target_value"] = "";
                }

                // 消息内容
                if (message.MessageType != PushMessageType.Data)
                {
                    // Built for every message type except Data, so Transparent messages get both a
                    // notification and a pass_through block.
                    Dictionary<string, object> notificationContent = new Dictionary<string, object>
                    {
                        ["title"] = message.Title,
                        ["content"] = message.Body
                    };

                    // 构建配置对象
                    Dictionary<string, object> config = new Dictionary<string, object>
                    {
                        ["channel_id"] = message.ChannelId ?? "default",
                        ["importance"] = message.Priority == 1 ? 4 : 3, // 高优先级推送
                        ["visibility"] = 1, // 公开显示
                        ["timeout"] = message.TimeToLive * 1000, // 离线保存时长（毫秒）
                        ["group"] = message.Extras.GetValueOrDefault("group") as string ?? "default", // 分组
                        ["sort"] = 0, // 排序权重
                        ["category"] = message.Extras.GetValueOrDefault("category") as string // 消息类别
                    };

                    // 添加声音配置
                    if (!string.IsNullOrWhiteSpace(message.Sound) && message.Sound != "default")
                    {
                        // A blank Sound and the literal "default" both end up as "default", so the
                        // key is always present.
                        config["sound"] = message.Sound;
                    }
                    else
                    {
                        config["sound"] = "default"; // 默认声音
                    }

                    // 添加角标配置
                    if (message.Badge > 0)
                    {
                        // Badge is sent only when positive; zero or negative values leave the key
                        // out.
                        config["badge"] = message.Badge;
                    }

                    // 添加点击动作
                    if (!string.IsNullOrWhiteSpace(message.ClickAction))
                    {
                        // A non-blank ClickAction is sent as action type 1 carrying the string as
                        // its url.
                        Dictionary<string, object> clickAction = new Dictionary<string, object>
                        {
                            ["type"] = 1, // 打开链接
                            ["url"] = message.ClickAction
                        };
                        config["click_action"] = clickAction;
                    }

                    // 处理额外参数
                    string? icon = message.Extras.GetValueOrDefault("icon") as string;
                    // The extra must be a string; any other value type becomes null through the as
                    // cast and the key is skipped. Color is handled the same way.
                    if (!string.IsNullOrWhiteSpace(icon))
                    {
                        config["icon"] = icon;
                    }

                    string? color = message.Extras.GetValueOrDefault("color") as string;
                    if (!string.IsNullOrWhiteSpace(color))
                    {
                        config["color"] = color;
                    }

                    // 添加震动和灯光配置
                    if (message.Extras.ContainsKey("vibrate") && Convert.ToBoolean(message.Extras["vibrate"]))
                    {
                        // Convert.ToBoolean accepts a bool or the text "true"/"false" and treats
                        // null as false; other text such as "yes" throws FormatException, which
                        // fails the whole build.
                        config["vibrate"] = true;
                    }

                    if (message.Extras.ContainsKey("lights") && Convert.ToBoolean(message.Extras["lights"]))
                    {
                        config["lights"] = true;
                    }

                    // 消息类型配置
                    config["notify_type"] = message.MessageType switch
                    {
                        PushMessageType.Notification => 1, // 仅通知栏
                        PushMessageType.Transparent => 2, // 仅透传
                        PushMessageType.Interactive => 1, // 交互式消息，通常结合通知栏
                        _ => 1 // 默认仅通知栏
                    };

                    // The config dictionary is nested inside the notification object; notify_type
                    // above gives 2 for Transparent and 1 for every other type that reaches this
                    // block.
                    notificationContent["config"] = config;
                    oppoMessage["notification"] = notificationContent;
                }

                // 仅透传消息或通知+透传消息
                if (message.MessageType == PushMessageType.Data || message.MessageType == PushMessageType.Transparent)
                {
                    // The payload is CustomData serialized to a JSON string, or an empty string
                    // when it is null; is_offline is the inverse of OnlyOnline, and offline_ttl
                    // stays in seconds, unlike the millisecond timeout in the notification config.
                    var passThrough = new Dictionary<string, object>
                    {
                        ["payload"] = message.CustomData != null ? 
                            JsonSerializer.Serialize(message.CustomData) : "",
                        ["is_offline"] = !message.OnlyOnline, // 是否缓存离线消息
                        ["offline_ttl"] = message.TimeToLive // 离线消息缓存时长（秒）
                    };
                    oppoMessage["pass_through"] = passThrough;
                }

                // 消息标识
                if (!string.IsNullOrWhiteSpace(message.MessageId))
                {
                    // msg_id is added only when MessageId is non-blank, whereas stats_tag below is
                    // always written and may therefore be null.
                    oppoMessage["msg_id"] = message.MessageId; // OPPO自定义的消息id
                }

                // 消息生存时间
                oppoMessage["ttl"] = message.TimeToLive;

                // 只推送在线用户
                oppoMessage["only_online"] = message.OnlyOnline;

                // 定时发送时间（如果有）
                if (message.ScheduleTime.HasValue && message.ScheduleTime.Value > 0)
                {
                    // Only a positive ScheduleTime is sent; null, zero or a negative value means
                    // the message goes out immediately.
                    oppoMessage["time_to_send"] = message.ScheduleTime.Value;
                }

                // 消息优先级
                oppoMessage["priority"] = message.Priority;

                // 回执确认
                oppoMessage["need_ack"] = 0; // 默认不需要回执

                // 统计标签
                oppoMessage["stats_tag"] = message.MessageId;

                // 应用信息
                if (!string.IsNullOrWhiteSpace(_config.AppId))
                {
                    // app_id is included only when AppId is configured; a blank value leaves the
                    // key out.
                    oppoMessage["app_id"] = _config.AppId;
                }

                // 推送业务类型：0-营销消息，1-系统消息
                oppoMessage["business_type"] = 0; // 默认为营销消息

                // target_type holds a boxed int, so the constant patterns match the values set
                // above; for example 3 logs as the multi-device label.
                _logger.LogDebug("构建OPPO推送消息完成，消息类型: {MessageType}, 目标类型: {TargetType}", 
                    message.MessageType, oppoMessage["target_type"] switch
                    {
                        1 => "全量",
                        2 => "单设备", 
                        3 => "多设备",
                        5 => "主题",
                        _ => "未知"
                    });

                // Returned as a plain dictionary, so its keys become the JSON field names when the
                // HTTP client serializes the body.
                return oppoMessage;
            }
            catch (Exception ex)
            {
                // Logged here and rethrown with its original stack, so the calling send method
                // logs it a second time and turns it into OPPO_ERROR.
                _logger.LogError(ex, "构建OPPO推送消息失败");
                throw;
            }
        }
        

    }
}
