namespace RenneVik.PushMessage.Config
{
    /// <summary>
    /// OPPO推送配置（配置节 Push:OppoPush）
    /// </summary>
    public class OppoPushConfig
    {
        /// <summary>
        /// 是否启用
        /// </summary>
        public bool Enabled { get; set; }

        /// <summary>
        /// 应用ID
        /// </summary>
        public string? AppId { get; set; }

        /// <summary>
        /// 应用密钥
        /// </summary>
        public string? AppKey { get; set; }

        /// <summary>
        /// 主密钥
        /// </summary>
        public string? MasterSecret { get; set; }

        /// <summary>
        /// API地址
        /// </summary>
        public string? ApiUrl { get; set; }
    }
}
