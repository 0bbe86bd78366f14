using System.Text.Json.Serialization;

namespace RenneVik.PushMessage.Oppo.Response
{
    /// <summary>
    /// OPPO推送接口响应
    /// </summary>
    public class OppoResponse
    {
        /// <summary>
        /// 返回码，0为成功
        /// </summary>
        [JsonPropertyName("code")]
        public int Code { get; set; }

        /// <summary>
        /// 返回信息
        /// </summary>
        [JsonPropertyName("message")]
        public string? Message { get; set; }

        /// <summary>
        /// 返回数据
        /// </summary>
        [JsonPropertyName("data")]
        public OppoResponseData? Data { get; set; }
    }

    /// <summary>
    /// OPPO推送接口响应数据
    /// </summary>
    public class OppoResponseData
    {
        /// <summary>
        /// 消息ID
        /// </summary>
        [JsonPropertyName("messageId")]
        public string? MessageId { get; set; }
    }
}
