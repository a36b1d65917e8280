// Stand-in for Prism.Wpf's Prism.Mvvm.ViewModelLocator (Prism is not served by the package registry).
using System.ComponentModel;
using System.Windows;
using Prism.Ioc;

namespace Prism.Mvvm
{
  /// <summary>
  /// 按命名约定为视图自动创建视图模型：XxxView -> XxxViewModel，其它名称 Xxx -> XxxViewModel（在视图所在程序集中查找）
  /// </summary>
  public static class ViewModelLocator
  {
    public static readonly DependencyProperty AutoWireViewModelProperty = DependencyProperty.RegisterAttached(
      "AutoWireViewModel", typeof(bool), typeof(ViewModelLocator), new PropertyMetadata(false, OnAutoWireViewModelChanged));

    public static bool GetAutoWireViewModel(DependencyObject obj) => (bool)obj.GetValue(AutoWireViewModelProperty);

    public static void SetAutoWireViewModel(DependencyObject obj, bool value) => obj.SetValue(AutoWireViewModelProperty, value);

    private static void OnAutoWireViewModelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      if (d is not FrameworkElement view || e.NewValue is not true || ContainerLocator.Container is not { } container
        || DesignerProperties.GetIsInDesignMode(d)) return;
      var viewType = view.GetType();
      var name = viewType.Name + (viewType.Name.EndsWith("View") ? "Model" : "ViewModel");
      // The view model is matched by its simple type name anywhere in the view's assembly, while
      // Prism's default convention maps the Views namespace to ViewModels and uses the full name.
      var viewModelType = viewType.Assembly.GetTypes().FirstOrDefault(t => t.Name == name);
      if (viewModelType != null) view.DataContext = container.Resolve(viewModelType);
    }
  }
}
