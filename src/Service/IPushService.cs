using RenneVik.Enums;

namespace RenneVik.PushMessage.Service
{
    /// <summary>
    /// 推送服务接口，每个推送平台一个实现
    /// </summary>
    public interface IPushService
    {
        /// <summary>
        /// 推送平台类型
        /// </summary>
        PushPlatform Platform { get; }

        /// <summary>
        /// 发送单个设备推送消息
        /// </summary>
        /// <param name="message">统一推送消息</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>推送结果</returns>
        Task<PushResult> SendAsync(UnifiedPushMessage message, CancellationToken cancellationToken = default);

        /// <summary>
        /// 发送单个主题推送
        /// </summary>
        /// <param name="message">统一推送消息</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>推送结果</returns>
        Task<PushResult> SendTopicAsync(UnifiedPushMessage message, CancellationToken cancellationToken = default);

        /// <summary>
        /// 发送广播
        /// </summary>
        /// <param name="message">统一推送消息</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>推送结果</returns>
        Task<PushResult> SendBroadcastAsync(UnifiedPushMessage message, CancellationToken cancellationToken = default);
    }
}
