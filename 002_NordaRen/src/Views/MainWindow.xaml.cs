/*
 * Wires the borderless window's own title buttons and ColorZone header to minimize, maximize or
 * restore, close and drag. It also makes a side-menu selection both close the drawer and pass the
 * selected item, or null if it is not a MenuBar, to the main view model's NavigateCommand.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MaterialDesignThemes.Wpf;

namespace NordaRen.Views;

/// <summary>
/// 应用程序主窗口，基于 Material Design 风格的自定义无边框窗口，
/// 包含侧边导航栏与自定义标题栏
/// </summary>
public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();

        btnMin.Click += (o,e)=> WindowState = WindowState.Minimized;
        // Toggles between maximized and normal, the same as double-clicking the header.
        btnMax.Click += (o,e)=> { if (WindowState == WindowState.Maximized) WindowState = WindowState.Normal; else WindowState = WindowState.Maximized; };
        btnClose.Click += (o,e)=> Close();

        // 拖拽移动
        ColorZone.MouseMove += (o,e)=> { if (Mouse.LeftButton == MouseButtonState.Pressed) DragMove(); };
        // 双击最大化
        ColorZone.MouseDoubleClick += (o,e)=> { if (WindowState == WindowState.Normal) WindowState = WindowState.Maximized; else WindowState = WindowState.Normal; };

        // 菜单切换后自动关闭抽屉
        menuBar.SelectionChanged += (o, e) => drawerHost.IsLeftDrawerOpen = false;
        // 菜单切换后导航到对应页面
        menuBar.SelectionChanged += (o, e) => (DataContext as ViewModels.MainWindowViewModel)?.NavigateCommand.Execute(menuBar.SelectedItem as Common.Models.MenuBar);
    }
}
