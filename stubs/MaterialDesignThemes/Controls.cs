// Stand-in for MaterialDesignThemes' ColorZone and DrawerHost (MaterialDesignThemes is not served by the package registry).
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf")]

namespace MaterialDesignThemes.Wpf
{
  /// <summary>
  /// 着色区域（标题栏等）：以 Background 和 Padding 绘制内容
  /// </summary>
  public class ColorZone : ContentControl
  {
    static ColorZone()
    {
      DefaultStyleKeyProperty.OverrideMetadata(typeof(ColorZone), new FrameworkPropertyMetadata(typeof(ColorZone)));
    }
  }

  /// <summary>
  /// 抽屉容器：打开时左侧抽屉覆盖在主内容左边，点击半透明遮罩关闭
  /// </summary>
  [TemplatePart(Name = "PART_Overlay", Type = typeof(UIElement))]
  public class DrawerHost : ContentControl
  {
    /// <summary>
    /// This stub has only a left drawer, while the library's DrawerHost also has right, top and
    /// bottom drawers, each with its own open flag and content.
    /// </summary>
    public static readonly DependencyProperty IsLeftDrawerOpenProperty = DependencyProperty.Register(
      nameof(IsLeftDrawerOpen), typeof(bool), typeof(DrawerHost),
      new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    public static readonly DependencyProperty LeftDrawerContentProperty = DependencyProperty.Register(
      nameof(LeftDrawerContent), typeof(object), typeof(DrawerHost));

    static DrawerHost()
    {
      DefaultStyleKeyProperty.OverrideMetadata(typeof(DrawerHost), new FrameworkPropertyMetadata(typeof(DrawerHost)));
    }

    public bool IsLeftDrawerOpen
    {
      get => (bool)GetValue(IsLeftDrawerOpenProperty);
      set => SetValue(IsLeftDrawerOpenProperty, value);
    }

    public object LeftDrawerContent
    {
      get => GetValue(LeftDrawerContentProperty);
      set => SetValue(LeftDrawerContentProperty, value);
    }

    public override void OnApplyTemplate()
    {
      base.OnApplyTemplate();
      if (GetTemplateChild("PART_Overlay") is UIElement overlay)
        overlay.MouseLeftButtonDown += (s, e) => SetCurrentValue(IsLeftDrawerOpenProperty, false);
    }
  }
}
