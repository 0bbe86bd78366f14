// Furion 的替代实现（stand-in）：Furion 不在此处的 NuGet 源中提供，
// 这里只有本模块调用到的声明式HTTP客户端：特性与运行时生成的代理。
using Microsoft.Extensions.Configuration;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;

namespace Furion.HttpRemote
{
    /// <summary>
    /// 声明式HTTP客户端标记接口
    /// </summary>
    public interface IHttpDeclarative
    {
    }

    /// <summary>
    /// 基础地址（可由配置 HttpRemote:BaseAddress 覆盖）
    /// </summary>
    [AttributeUsage(AttributeTargets.Interface)]
    public class BaseAddressAttribute(string address) : Attribute
    {
        /// <summary>
        /// 基础地址
        /// </summary>
        public string Address { get; } = address;
    }

    /// <summary>
    /// POST 请求
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class PostAttribute(string path) : Attribute
    {
        /// <summary>
        /// 请求路径
        /// </summary>
        public string Path { get; } = path;
    }

    /// <summary>
    /// 请求头参数（Content-Type 决定请求体格式）
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter)]
    public class HeaderAttribute(string name) : Attribute
    {
        /// <summary>
        /// 请求头名称
        /// </summary>
        public string Name { get; } = name;
    }

    /// <summary>
    /// 请求体参数
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter)]
    public class BodyAttribute : Attribute
    {
    }

    /// <summary>
    /// 声明式HTTP客户端代理，把接口方法调用转成真实的HTTP请求
    /// </summary>
    public class HttpDeclarativeProxy : DispatchProxy
    {
        private IHttpClientFactory _httpClientFactory = null!;
        private Uri _baseAddress = null!;

        /// <summary>
        /// 创建声明式接口的代理
        /// </summary>
        /// <param name="interfaceType">声明式接口类型</param>
        /// <param name="httpClientFactory">HTTP客户端工厂</param>
        /// <param name="configuration">配置</param>
        /// <returns>代理实例</returns>
        public static object Create(Type interfaceType, IHttpClientFactory httpClientFactory, IConfiguration configuration)
        {
            HttpDeclarativeProxy proxy = (HttpDeclarativeProxy)Create(interfaceType, typeof(HttpDeclarativeProxy));
            proxy._httpClientFactory = httpClientFactory;
            proxy._baseAddress = new Uri(configuration["HttpRemote:BaseAddress"] ?? interfaceType.GetCustomAttribute<BaseAddressAttribute>()!.Address);
            return proxy;
        }

        /// <inheritdoc />
        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
        {
            return SendAsync(targetMethod!, args!);
        }

        private async Task<HttpResponseMessage> SendAsync(MethodInfo method, object?[] args)
        {
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseAddress, method.GetCustomAttribute<PostAttribute>()!.Path));
            ParameterInfo[] parameters = method.GetParameters();
            string? contentType = null;
            object? body = null;
            CancellationToken cancellationToken = default;
            for (int i = 0; i < parameters.Length; i++)
            {
                string? header = parameters[i].GetCustomAttribute<HeaderAttribute>()?.Name;
                if (header == "Content-Type")
                {
                    contentType = (string?)args[i];
                }
                else if (header != null)
                {
                    request.Headers.TryAddWithoutValidation(header, (string?)args[i]);
                }
                else if (parameters[i].IsDefined(typeof(BodyAttribute)))
                {
                    body = args[i];
                }
                else if (args[i] is CancellationToken token)
                {
                    cancellationToken = token;
                }
            }
            request.Content = contentType == "application/x-www-form-urlencoded"
                ? new FormUrlEncodedContent((IEnumerable<KeyValuePair<string, string>>)body!)
                : JsonContent.Create(body);
            return await _httpClientFactory.CreateClient().SendAsync(request, cancellationToken);
        }
    }
}
