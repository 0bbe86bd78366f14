namespace RenneVik.Enums
{
    /// <summary>
    /// 推送消息类型
    /// </summary>
    public enum PushMessageType
    {
        /// <summary>
        /// 通知栏消息
        /// </summary>
        Notification,

        /// <summary>
        /// 通知+透传消息
        /// </summary>
        Transparent,

        /// <summary>
        /// 交互式消息
        /// </summary>
        Interactive,

        /// <summary>
        /// 仅透传数据消息
        /// </summary>
        Data
    }
}
