// Stand-in for Prism.Wpf's PrismApplication and view registration (Prism is not served by the package registry).
using System.Windows;
using System.Windows.Markup;
using Prism.Events;
using Prism.Ioc;
using Prism.Regions;
using Prism.Services.Dialogs;

[assembly: XmlnsDefinition("http://prismlibrary.com/", "Prism")]
[assembly: XmlnsDefinition("http://prismlibrary.com/", "Prism.Regions")]
[assembly: XmlnsDefinition("http://prismlibrary.com/", "Prism.Mvvm")]
[assembly: XmlnsDefinition("http://prismlibrary.com/", "Prism.Services.Dialogs")]
[assembly: XmlnsPrefix("http://prismlibrary.com/", "prism")]

namespace Prism
{
  /// <summary>
  /// Prism 应用程序基类：建立容器、注册服务、创建并显示主窗口
  /// </summary>
  public abstract class PrismApplication : Application
  {
    protected IContainerProvider Container { get; private set; }

    protected override void OnStartup(StartupEventArgs e)
    {
      base.OnStartup(e);
      var container = new Ioc.Container();
      container.RegisterSingleton<IEventAggregator, EventAggregator>();
      container.RegisterSingleton<IRegionManager, RegionManager>();
      container.RegisterSingleton<IDialogService, DialogService>();
      RegisterTypes(container);
      ContainerLocator.Container = Container = container;
      MainWindow = CreateShell();
      OnInitialized();
    }

    protected abstract Window CreateShell();

    protected abstract void RegisterTypes(IContainerRegistry containerRegistry);

    /// <summary>
    /// 初始化完成：显示主窗口
    /// </summary>
    protected virtual void OnInitialized() => MainWindow?.Show();
  }
}

namespace Prism.Ioc
{
  /// <summary>
  /// 应用程序容器，供附加属性（RegionName、AutoWireViewModel）使用；设计器中为 null
  /// </summary>
  internal static class ContainerLocator
  {
    /// <summary>
    /// This stub makes it internal with a public setter, while Prism's ContainerLocator is public,
    /// so application code there can read ContainerLocator.Container.
    /// </summary>
    internal static IContainerProvider Container { get; set; }
  }

  /// <summary>
  /// 导航页面与对话框的注册：名称 -> (视图类型, 视图模型类型)
  /// </summary>
  public static class IContainerRegistryExtensions
  {
    internal static readonly Dictionary<string, (Type View, Type ViewModel)> Navigation = new();
    internal static readonly Dictionary<string, (Type View, Type ViewModel)> Dialogs = new();

    public static IContainerRegistry RegisterForNavigation<TView>(this IContainerRegistry registry, string name = null)
      => Add(registry, Navigation, name ?? typeof(TView).Name, typeof(TView), null);

    public static IContainerRegistry RegisterForNavigation<TView, TViewModel>(this IContainerRegistry registry, string name = null)
      => Add(registry, Navigation, name ?? typeof(TView).Name, typeof(TView), typeof(TViewModel));

    public static IContainerRegistry RegisterDialog<TView, TViewModel>(this IContainerRegistry registry, string name = null)
      => Add(registry, Dialogs, name ?? typeof(TView).Name, typeof(TView), typeof(TViewModel));

    /// <summary>
    /// 由容器构造视图；注册了视图模型时同样由容器构造并设为 DataContext
    /// </summary>
    internal static FrameworkElement CreateView(IContainerProvider container, (Type View, Type ViewModel) entry)
    {
      var view = (FrameworkElement)container.Resolve(entry.View);
      if (entry.ViewModel != null) view.DataContext = container.Resolve(entry.ViewModel);
      return view;
    }

    private static IContainerRegistry Add(IContainerRegistry registry, Dictionary<string, (Type, Type)> table, string name, Type view, Type viewModel)
    {
      // The pair is only recorded in a static table and the container is left untouched, while
      // Prism also registers the view type in the container under the name.
      table[name] = (view, viewModel);
      return registry;
    }
  }
}
