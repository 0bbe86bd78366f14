// Furion 的替代实现（stand-in）：Furion 不在此处的 NuGet 源中提供，
// 这里只有本模块调用到的依赖注入部分：标记接口与按程序集扫描注册。
using Furion.HttpRemote;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System.Net.Http;
using System.Reflection;

namespace Furion.DependencyInjection
{
    /// <summary>
    /// 私有依赖标记接口
    /// </summary>
    public interface IPrivateDependency
    {
    }

    /// <summary>
    /// 作用域生命周期标记接口
    /// </summary>
    public interface IScoped
    {
    }

    /// <summary>
    /// 依赖扫描注册扩展
    /// </summary>
    public static class DependencyScanExtensions
    {
        /// <summary>
        /// 扫描程序集：实现 <see cref="IScoped"/> 的类按其自身接口注册为作用域服务，
        /// 继承 <see cref="IHttpDeclarative"/> 的接口注册为声明式HTTP客户端
        /// </summary>
        /// <param name="services">服务集合</param>
        /// <param name="assemblies">要扫描的程序集</param>
        /// <returns>服务集合</returns>
        public static IServiceCollection AddDependencyScan(this IServiceCollection services, params Assembly[] assemblies)
        {
            services.AddHttpClient();
            foreach (Type type in assemblies.SelectMany(assembly => assembly.GetTypes()))
            {
                if (type.IsClass && !type.IsAbstract && typeof(IScoped).IsAssignableFrom(type))
                {
                    foreach (Type serviceType in type.GetInterfaces().Where(i => i.Assembly != typeof(IScoped).Assembly))
                    {
                        services.AddScoped(serviceType, type);
                    }
                }
                else if (type.IsInterface && typeof(IHttpDeclarative).IsAssignableFrom(type))
                {
                    services.AddScoped(type, provider => HttpDeclarativeProxy.Create(type,
                        provider.GetRequiredService<IHttpClientFactory>(), provider.GetRequiredService<IConfiguration>()));
                }
            }
            return services;
        }
    }
}
