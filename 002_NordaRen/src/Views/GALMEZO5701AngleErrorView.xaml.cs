/*
 * Draws 24 colored dots on CircleCanvas from the view model's CirclePoints and keeps the log
 * ScrollViewer scrolled to its newest entry. OnLoaded takes the view model from DataContext, hooks
 * both collection events, draws the dots and subscribes to each point's PropertyChanged, and
 * OnUnloaded removes those hooks. A change to one point only recolors its dot and rewrites its
 * tooltip, found through _circleEllipses by SegmentIndex. A reset, or a removal at index 0, clears
 * and redraws the whole circle on the dispatcher.
 */
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using NordaRen.Common.Models;
using NordaRen.ViewModels;

namespace NordaRen.Views;

/// <summary>
/// GALMEZO5701 角度误差测试视图，自动滚动日志并绘制 24 个角度点。
/// </summary>
public partial class GALMEZO5701AngleErrorView : UserControl
{
    private GALMEZO5701AngleErrorViewModel? _viewModel;
    /// <summary>
    /// Dots indexed by segment 0–23. OnCirclePointChanged finds dots only here, so each entry must
    /// be the ellipse currently on the canvas. The number labels are not tracked.
    /// </summary>
    private readonly Ellipse[] _circleEllipses = new Ellipse[24];
    private static readonly Brush GrayBrush = new SolidColorBrush(Color.FromRgb(189, 189, 189));
    private static readonly Brush YellowBrush = new SolidColorBrush(Color.FromRgb(255, 193, 7));
    private static readonly Brush GreenBrush = new SolidColorBrush(Color.FromRgb(76, 175, 80));

    public GALMEZO5701AngleErrorView()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // The view model is taken only at load. If DataContext is another type, nothing is hooked
        // and the canvas stays empty.
        _viewModel = DataContext as GALMEZO5701AngleErrorViewModel;
        if (_viewModel == null)
            return;

        _viewModel.LogItems.CollectionChanged += OnLogItemsChanged;
        _viewModel.CirclePoints.CollectionChanged += OnCirclePointsCollectionChanged;
        // Drawing reads CirclePoints[0] through [23], so the collection must already hold at least
        // 24 points, or the indexing throws.
        CreateCirclePoints();
        SubscribeCirclePointChanges();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (_viewModel == null)
            return;

        _viewModel.LogItems.CollectionChanged -= OnLogItemsChanged;
        _viewModel.CirclePoints.CollectionChanged -= OnCirclePointsCollectionChanged;
        UnsubscribeCirclePointChanges();
        _viewModel = null;
    }

    private void OnCirclePointsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Only a reset or a removal starting at index 0 triggers a redraw. Adds, replaces and
        // later removals keep the existing dots.
        if (e.Action == NotifyCollectionChangedAction.Reset ||
            (e.Action == NotifyCollectionChangedAction.Remove && e.OldStartingIndex == 0))
        {
            // Queued on the dispatcher, so the redraw runs on the UI thread after this handler
            // returns rather than in the middle of the collection change.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                UnsubscribeCirclePointChanges();
                ClearCircleVisuals();
                SubscribeCirclePointChanges();
                CreateCirclePoints();
            }));
        }
    }

    private void ClearCircleVisuals()
    {
        for (int i = 0; i < 24; i++)
        {
            if (_circleEllipses[i] != null)
            {
                // Removes only the tracked dots. CreateCirclePoints then clears the whole canvas,
                // which also drops the number labels.
                CircleCanvas.Children.Remove(_circleEllipses[i]);
                _circleEllipses[i] = null!;
            }
        }
    }
    
    private void CreateCirclePoints()
    {
        // Clears every child, labels included, so a repeated draw does not stack duplicate dots or
        // labels.
        CircleCanvas.Children.Clear();
        for (int i = 0; i < 24; i++)
        {
            var pt = _viewModel!.CirclePoints[i];
            var ellipse = new Ellipse
            {
                Width = 20,
                Height = 20,
                Fill = StateToBrush(pt.State),
                Stroke = Brushes.White,
                StrokeThickness = 1
            };

            // Shifts the 20-pixel dot by 1 on each axis, e.g. CanvasLeft 100 and CanvasTop 50
            // place it at (101, 51).
            Canvas.SetLeft(ellipse, pt.CanvasLeft + 1);
            Canvas.SetTop(ellipse, pt.CanvasTop + 1);

            _circleEllipses[i] = ellipse;
            CircleCanvas.Children.Add(ellipse);

            // The tooltip shows the segment index and the angle error to two decimals, e.g. 0.456
            // shows as 0.46°. OnCirclePointChanged rebuilds the same lines.
            var tooltip = new ToolTip();
            var textBlock = new TextBlock();
            textBlock.Inlines.Add(new System.Windows.Documents.Run("区间:"));
            textBlock.Inlines.Add(new System.Windows.Documents.Run($"{i}"));
            textBlock.Inlines.Add(new System.Windows.Documents.LineBreak());
            textBlock.Inlines.Add(new System.Windows.Documents.Run("误差:"));
            textBlock.Inlines.Add(new System.Windows.Documents.Run($"{pt.AngleError:F2}°"));
            tooltip.Content = textBlock;
            ellipse.ToolTip = tooltip;

            var label = new TextBlock
            {
                Text = $"{i}",
                FontSize = 9,
                Foreground = Brushes.White,
                FontWeight = FontWeights.Bold,
                TextAlignment = TextAlignment.Center,
                Width = 20
            };
            // A top offset of 3 instead of 1 drops the 9-point text toward the middle of the dot.
            // Width 20 with centered alignment centers it horizontally.
            Canvas.SetLeft(label, pt.CanvasLeft + 1);
            Canvas.SetTop(label, pt.CanvasTop + 3);
            CircleCanvas.Children.Add(label);
        }
    }

    private void SubscribeCirclePointChanges()
    {
        for (int i = 0; i < 24; i++)
        {
            _viewModel!.CirclePoints[i].PropertyChanged += OnCirclePointChanged;
        }
    }

    private void UnsubscribeCirclePointChanges()
    {
        for (int i = 0; i < 24; i++)
        {
            // The count check skips indexes past the end of a collection shorter than 24.
            if (_viewModel?.CirclePoints.Count > i)
            {
                _viewModel!.CirclePoints[i].PropertyChanged -= OnCirclePointChanged;
            }
        }
    }

    private void RefreshAllCircleVisuals()
    {
        if (_viewModel == null) return;
        for (int i = 0; i < 24; i++)
        {
            var pt = _viewModel.CirclePoints[i];
            if (_circleEllipses[i] == null)
            {
                var ellipse = new Ellipse
                {
                    Width = 20,
                    Height = 20,
                    Fill = StateToBrush(pt.State),
                    Stroke = Brushes.White,
                    StrokeThickness = 1
                };
                Canvas.SetLeft(ellipse, pt.CanvasLeft + 1);
                Canvas.SetTop(ellipse, pt.CanvasTop + 1);
                _circleEllipses[i] = ellipse;
                CircleCanvas.Children.Add(ellipse);
            }
            else
            {
                _circleEllipses[i].Fill = StateToBrush(pt.State);
            }
        }
    }

    private void OnCirclePointChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only CirclePointData senders are handled, and the dot is chosen by the point's
        // SegmentIndex, not its position in the collection.
        if (sender is not CirclePointData pt) return;
        // Runs on the UI thread at Background priority, so points can raise PropertyChanged from
        // other threads. Any property change refreshes both the fill and the tooltip.
        Dispatcher.InvokeAsync(() =>
        {
            int i = pt.SegmentIndex;
            // Skips indexes outside 0–23 and dots already cleared, e.g. while a redraw is pending.
            if (i < 0 || i >= 24 || _circleEllipses[i] == null) return;

            _circleEllipses[i].Fill = StateToBrush(pt.State);

            // 更新提示文字
            if (_circleEllipses[i].ToolTip is ToolTip tt && tt.Content is TextBlock tb)
            {
                tb.Inlines.Clear();
                tb.Inlines.Add(new System.Windows.Documents.Run("区间:"));
                tb.Inlines.Add(new System.Windows.Documents.Run($"{i}"));
                tb.Inlines.Add(new System.Windows.Documents.LineBreak());
                tb.Inlines.Add(new System.Windows.Documents.Run("误差:"));
                tb.Inlines.Add(new System.Windows.Documents.Run($"{pt.AngleError:F2}°"));
            }
        }, System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// Any state other than the three listed falls back to gray, like Pending.
    /// </summary>
    private static Brush StateToBrush(SegmentState state) => state switch
    {
        SegmentState.Pending => GrayBrush,
        SegmentState.Tracking => YellowBrush,
        SegmentState.Captured => GreenBrush,
        _ => GrayBrush
    };

    private void OnLogItemsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Background priority lets layout place the new entry before ScrollToEnd runs, so the
        // scroll reaches it.
        if (e.Action == NotifyCollectionChangedAction.Add || e.Action == NotifyCollectionChangedAction.Remove)
        {
            Dispatcher.BeginInvoke(() =>
            {
                LogScrollViewer?.ScrollToEnd();
            }, System.Windows.Threading.DispatcherPriority.Background);
        }
    }
}
