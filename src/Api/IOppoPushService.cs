using Furion.HttpRemote;
using System.Net.Http;

namespace RenneVik.PushMessage.Oppo.Api
{
    /// <summary>
    /// OPPO推送服务接口，用于发送推送消息
    /// </summary>
    [BaseAddress("https://api.push.oppo.com")]
    public interface IOppoPushService : IHttpDeclarative
    {
        /// <summary>
        /// 发送单推消息（请求方式: POST）
        /// </summary>
        /// <param name="authToken">认证令牌</param>
        /// <param name="message">消息体</param>
        /// <param name="cancellationToken">取消标志</param>
        /// <returns>HTTP响应结果</returns>
        [Post("/server/v1/message/notification/unicast")]
        public Task<HttpResponseMessage> SendNotificationAsync([Header("auth-token")] string authToken, [Body] object message, CancellationToken cancellationToken = default);
        
        /// <summary>
        /// 发送广播消息（请求方式: POST）
        /// </summary>
        /// <param name="authToken">认证令牌</param>
        /// <param name="message">消息体</param>
        /// <param name="cancellationToken">取消标志</param>
        /// <returns>HTTP响应结果</returns>
        [Post("/server/v1/message/notification/broadcast")]
        public Task<HttpResponseMessage> BroadcastAsync([Header("auth-token")] string authToken, [Body] object message, CancellationToken cancellationToken = default);
        
        /// <summary>
        /// 获取认证令牌（请求方式: POST）
        /// </summary>
        /// <param name="message">认证请求参数</param>
        /// <param name="contentType">内容类型</param>
        /// <param name="cancellationToken">取消标志</param>
        /// <returns>HTTP响应结果</returns>
        [Post("/oauth2/v1/token")]
        public Task<HttpResponseMessage> GetTokenAsync([Body] object message, [Header("Content-Type")] string contentType = "application/x-www-form-urlencoded", CancellationToken cancellationToken = default);
    }
}
