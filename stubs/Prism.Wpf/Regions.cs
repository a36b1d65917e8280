// Stand-in for Prism.Wpf's Prism.Regions (Prism is not served by the package registry).
using System.Windows;
using System.Windows.Controls;
using Prism.Ioc;

namespace Prism.Regions
{
  /// <summary>
  /// 区域管理器
  /// </summary>
  public interface IRegionManager
  {
    IRegionCollection Regions { get; }
  }

  /// <summary>
  /// 按名称取区域
  /// </summary>
  public interface IRegionCollection
  {
    IRegion this[string regionName] { get; }
  }

  /// <summary>
  /// 区域：在宿主 ContentControl 中导航到注册过的视图
  /// </summary>
  public interface IRegion
  {
    void RequestNavigate(string target);
  }

  /// <summary>
  /// 视图模型参与导航
  /// </summary>
  public interface INavigationAware
  {
    void OnNavigatedTo(NavigationContext navigationContext);
    bool IsNavigationTarget(NavigationContext navigationContext);
    void OnNavigatedFrom(NavigationContext navigationContext);
  }

  /// <summary>
  /// 导航上下文：请求的目标视图名
  /// </summary>
  public class NavigationContext
  {
    /// <summary>
    /// Only the target is kept, as a relative Uri, while Prism's context also carries the
    /// navigation service and the parameters parsed from the query.
    /// </summary>
    public NavigationContext(string target) => Uri = new Uri(target, UriKind.Relative);

    public Uri Uri { get; }
  }

  /// <summary>
  /// 区域管理器实现，及附加属性 RegionName（把 ContentControl 登记为该区域的宿主）
  /// </summary>
  public class RegionManager : IRegionManager, IRegionCollection
  {
    public static readonly DependencyProperty RegionNameProperty = DependencyProperty.RegisterAttached(
      "RegionName", typeof(string), typeof(RegionManager), new PropertyMetadata(null, OnRegionNameChanged));

    public static string GetRegionName(DependencyObject obj) => (string)obj.GetValue(RegionNameProperty);

    public static void SetRegionName(DependencyObject obj, string value) => obj.SetValue(RegionNameProperty, value);

    private static void OnRegionNameChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      if (d is ContentControl host && e.NewValue is string name
        && ContainerLocator.Container?.Resolve(typeof(IRegionManager)) is RegionManager manager)
        ((Region)manager.Regions[name]).Attach(host);
    }

    private readonly IContainerProvider _container;
    private readonly Dictionary<string, Region> _regions = new();

    public RegionManager(IContainerProvider container) => _container = container;

    public IRegionCollection Regions => this;

    /// <summary>
    /// 取区域；宿主尚未创建时也先建立区域，记下导航目标
    /// </summary>
    IRegion IRegionCollection.this[string regionName]
    {
      get
      {
        lock (_regions)
        {
          // An unknown name creates a region on demand in this stub, while Prism's region
          // collection throws KeyNotFoundException for a region that no host has registered.
          if (!_regions.TryGetValue(regionName, out var region)) _regions[regionName] = region = new Region(_container);
          return region;
        }
      }
    }
  }

  internal class Region : IRegion
  {
    private readonly IContainerProvider _container;
    private readonly Dictionary<string, FrameworkElement> _views = new();
    private ContentControl _host;
    private FrameworkElement _active;
    private string _target;

    public Region(IContainerProvider container) => _container = container;

    /// <summary>
    /// 登记宿主；之前请求过的目标在新宿主中（用新建的视图）再导航一次
    /// </summary>
    internal void Attach(ContentControl host)
    {
      _host = host;
      _views.Clear();
      if (_target != null) RequestNavigate(_target);
    }

    public void RequestNavigate(string target)
    {
      _target = target;
      _host?.Dispatcher.Invoke(() => Navigate(target));
    }

    /// <summary>
    /// 在 UI 线程上导航：同名视图的视图模型认可时复用，否则由容器新建；先通知旧视图模型离开，再通知新视图模型到达
    /// </summary>
    private void Navigate(string target)
    {
      var context = new NavigationContext(target);
      // When the view model of a cached view declines, the new view replaces it in the cache, so
      // at most one view per name is kept; Prism adds the new view to the region next to the old
      // one.
      if (_views.TryGetValue(target, out var view) && view.DataContext is INavigationAware reused && !reused.IsNavigationTarget(context))
        view = null;
      if (_active?.DataContext is INavigationAware old) old.OnNavigatedFrom(context);
      view ??= _views[target] = IContainerRegistryExtensions.CreateView(_container, IContainerRegistryExtensions.Navigation[target]);
      _host.Content = _active = view;
      if (view.DataContext is INavigationAware current) current.OnNavigatedTo(context);
    }
  }
}
