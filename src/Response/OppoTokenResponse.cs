using System.Text.Json.Serialization;

namespace RenneVik.PushMessage.Oppo.Response
{
    /// <summary>
    /// OPPO认证令牌响应
    /// </summary>
    public class OppoTokenResponse
    {
        /// <summary>
        /// 访问令牌
        /// </summary>
        [JsonPropertyName("access_token")]
        public string? AccessToken { get; set; }

        /// <summary>
        /// 有效期（秒）
        /// </summary>
        [JsonPropertyName("expires_in")]
        public int ExpiresIn { get; set; }

        /// <summary>
        /// 令牌类型
        /// </summary>
        [JsonPropertyName("token_type")]
        public string? TokenType { get; set; }

        /// <summary>
        /// 作用域
        /// </summary>
        [JsonPropertyName("scope")]
        public string? Scope { get; set; }
    }
}
