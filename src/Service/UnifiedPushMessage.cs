using RenneVik.Enums;

namespace RenneVik.PushMessage.Service
{
    /// <summary>
    /// 统一推送消息
    /// </summary>
    public class UnifiedPushMessage
    {
        /// <summary>
        /// 消息ID
        /// </summary>
        public string? MessageId { get; set; }

        /// <summary>
        /// 单个设备令牌
        /// </summary>
        public string? DeviceToken { get; set; }

        /// <summary>
        /// 多个设备令牌
        /// </summary>
        public List<string>? DeviceTokens { get; set; }

        /// <summary>
        /// 主题
        /// </summary>
        public string? Topic { get; set; }

        /// <summary>
        /// 消息类型
        /// </summary>
        public PushMessageType MessageType { get; set; }

        /// <summary>
        /// 标题
        /// </summary>
        public string Title { get; set; } = string.Empty;

        /// <summary>
        /// 内容
        /// </summary>
        public string Body { get; set; } = string.Empty;

        /// <summary>
        /// 通知渠道ID
        /// </summary>
        public string? ChannelId { get; set; }

        /// <summary>
        /// 优先级（1为高优先级）
        /// </summary>
        public int Priority { get; set; }

        /// <summary>
        /// 存活时间（秒）
        /// </summary>
        public int TimeToLive { get; set; }

        /// <summary>
        /// 提示音
        /// </summary>
        public string? Sound { get; set; }

        /// <summary>
        /// 角标数
        /// </summary>
        public int Badge { get; set; }

        /// <summary>
        /// 点击跳转链接
        /// </summary>
        public string? ClickAction { get; set; }

        /// <summary>
        /// 是否只推送在线设备
        /// </summary>
        public bool OnlyOnline { get; set; }

        /// <summary>
        /// 定时发送时间
        /// </summary>
        public long? ScheduleTime { get; set; }

        /// <summary>
        /// 额外参数（group、category、icon、color、vibrate、lights）
        /// </summary>
        public Dictionary<string, object> Extras { get; set; } = new Dictionary<string, object>();

        /// <summary>
        /// 自定义透传数据
        /// </summary>
        public Dictionary<string, object>? CustomData { get; set; }
    }
}
