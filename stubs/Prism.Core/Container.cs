// Stand-in for Prism.Core's Prism.Ioc (Prism is not served by the package registry).
// It hands on to Microsoft.Extensions.DependencyInjection.
using Microsoft.Extensions.DependencyInjection;

namespace Prism.Ioc
{
  /// <summary>
  /// 解析服务
  /// </summary>
  public interface IContainerProvider
  {
    object Resolve(Type type);
  }

  /// <summary>
  /// 注册服务
  /// </summary>
  public interface IContainerRegistry
  {
    IContainerRegistry Register(Type from, Type to);
    IContainerRegistry RegisterSingleton(Type from, Type to);
    IContainerRegistry RegisterInstance(Type type, object instance);
  }

  /// <summary>
  /// 泛型便捷方法
  /// </summary>
  public static class ContainerExtensions
  {
    public static T Resolve<T>(this IContainerProvider provider) => (T)provider.Resolve(typeof(T));

    public static IContainerRegistry Register<TFrom, TTo>(this IContainerRegistry registry) where TTo : TFrom
      => registry.Register(typeof(TFrom), typeof(TTo));

    public static IContainerRegistry RegisterSingleton<TFrom, TTo>(this IContainerRegistry registry) where TTo : TFrom
      => registry.RegisterSingleton(typeof(TFrom), typeof(TTo));

    public static IContainerRegistry RegisterSingleton<T>(this IContainerRegistry registry)
      => registry.RegisterSingleton(typeof(T), typeof(T));

    public static IContainerRegistry RegisterInstance<T>(this IContainerRegistry registry, T instance)
      => registry.RegisterInstance(typeof(T), instance);
  }

  /// <summary>
  /// 容器：注册进 ServiceCollection，首次解析时建立 ServiceProvider；未注册的具体类型用 ActivatorUtilities 构造
  /// </summary>
  public class Container : IContainerRegistry, IContainerProvider
  {
    private readonly IServiceCollection _services = new ServiceCollection();
    private ServiceProvider _provider;

    public Container()
    {
      RegisterInstance(typeof(IContainerProvider), this);
      RegisterInstance(typeof(IContainerRegistry), this);
    }

    public IContainerRegistry Register(Type from, Type to)
    {
      Add(ServiceDescriptor.Transient(from, to));
      return this;
    }

    public IContainerRegistry RegisterSingleton(Type from, Type to)
    {
      Add(ServiceDescriptor.Singleton(from, to));
      return this;
    }

    public IContainerRegistry RegisterInstance(Type type, object instance)
    {
      Add(ServiceDescriptor.Singleton(type, instance));
      return this;
    }

    public object Resolve(Type type)
    {
      _provider ??= _services.BuildServiceProvider();
      // An unregistered interface or abstract type throws InvalidOperationException in this stub,
      // while Prism reports resolution failures with its own ContainerResolutionException.
      return _provider.GetService(type)
        ?? (type.IsAbstract || type.IsInterface
          ? throw new InvalidOperationException($"未注册的类型 {type.FullName}")
          : ActivatorUtilities.CreateInstance(_provider, type));
    }

    private void Add(ServiceDescriptor descriptor)
    {
      // Once the first Resolve has built the provider, any further registration throws in this
      // stub, while Prism's containers still accept registrations after types have been resolved.
      if (_provider != null) throw new InvalidOperationException("容器已开始解析，不能再注册");
      _services.Add(descriptor);
    }
  }
}
