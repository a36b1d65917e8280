/*
 * Provides a one-way WPF converter that colours ring-chart segments by SegmentState: gray for
 * pending, amber for tracking, green for captured. Unknown states, null and other types all fall
 * back to gray. ConvertBack throws, so the binding must not write back.
 */
namespace NordaRen.Converter
{
    using System;
    using System.Globalization;
    using System.Windows.Data;
    using System.Windows.Media;
    using NordaRen.Common.Models;

    /// <summary>
    /// 段状态到显示颜色的值转换器
    /// </summary>
    public class SegmentStateToColorConverter : IValueConverter
    {
        /// <summary>
        /// 将段状态转换为显示颜色
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is SegmentState state)
            {
                // Each call creates a new brush for the three known states. Only the fallback uses
                // the shared Brushes.Gray.
                return state switch
                {
                    SegmentState.Pending => new SolidColorBrush(Color.FromRgb(189, 189, 189)),  // #BDBDBD 灰色 等待中
                    SegmentState.Tracking => new SolidColorBrush(Color.FromRgb(255, 193, 7)),   // #FFC107 黄色 正在探测
                    SegmentState.Captured => new SolidColorBrush(Color.FromRgb(76, 175, 80)),   // #4CAF50 绿色 已捕获
                    _ => Brushes.Gray
                };
            }

            // Non-SegmentState input, including null, gets the same gray as an unknown state.
            return Brushes.Gray;
        }

        /// <summary>
        /// 从颜色转换回段状态（不支持）
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
