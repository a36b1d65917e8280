/*
 * Provides a one-way WPF converter from TestStatus to a shared brush: gray pending, blue running,
 * green completed, red failed, orange skipped. Anything else, including null or another type,
 * shows gray. ConvertBack throws, so bindings using it must be one-way.
 */
namespace NordaRen.Converter
{
    using System;
    using System.Globalization;
    using System.Windows.Data;
    using System.Windows.Media;
    using NordaRen.Common.Models;

    /// <summary>
    /// 测试状态到颜色的值转换器
    /// </summary>
    public class TestStatusToColorConverter : IValueConverter
    {
        /// <summary>
        /// 将测试状态转换为颜色
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is TestStatus status)
            {
                return status switch
                {
                    TestStatus.Pending => Brushes.Gray,
                    TestStatus.Running => Brushes.Blue,
                    TestStatus.Completed => Brushes.Green,
                    TestStatus.Failed => Brushes.Red,
                    TestStatus.Skipped => Brushes.Orange,
                    _ => Brushes.Gray
                };
            }
            // Gray covers both Pending and every non-matching input, so the two look the same on
            // screen.
            return Brushes.Gray;
        }

        /// <summary>
        /// 从颜色转换回状态（不支持）
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Reached only from a two-way binding, which would fail here.
            throw new NotImplementedException();
        }
    }
}
