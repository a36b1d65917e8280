/*
 * Keeps the log ScrollViewer scrolled to its newest entry. On load it takes the screening view
 * model from DataContext and watches LogItems, and on unload it detaches, so later log changes no
 * longer touch this view.
 */
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using NordaRen.ViewModels;

namespace NordaRen.Views;

/// <summary>
/// GALMEZO5701 量产筛选工位视图，
/// 自动滚动日志。
/// </summary>
public partial class GALMEZO5701ScreeningView : UserControl
{
    private GALMEZO5701ScreeningViewModel? _viewModel;

    public GALMEZO5701ScreeningView()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // If DataContext is another type, no handler is attached and the log does not auto-scroll.
        _viewModel = DataContext as GALMEZO5701ScreeningViewModel;
        if (_viewModel != null)
        {
            _viewModel.LogItems.CollectionChanged += OnLogItemsChanged;
        }
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (_viewModel != null)
        {
            _viewModel.LogItems.CollectionChanged -= OnLogItemsChanged;
            _viewModel = null;
        }
    }

    private void OnLogItemsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // 日志列表集合变更时自动滚动到底部
        if (e.Action == NotifyCollectionChangedAction.Add ||
            e.Action == NotifyCollectionChangedAction.Remove)
        {
            // Background priority defers the scroll until layout has placed the added entry, so
            // ScrollToEnd reaches it.
            Dispatcher.BeginInvoke(() =>
            {
                LogScrollViewer.ScrollToEnd();
            }, System.Windows.Threading.DispatcherPriority.Background);
        }
    }
}
