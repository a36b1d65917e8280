/*
 * Provides a WPF binding converter that maps a LogLevel to a fixed brush: Info blue, Warning
 * orange, Error red, Success green. Any other level, null, or a value of another type yields gray,
 * so the binding never receives null. Conversion is one way only, and ConvertBack throws, so any
 * binding using this converter must be one-way or one-time.
 */
namespace NordaRen.Converter
{
    using System;
    using System.Globalization;
    using System.Windows.Data;
    using System.Windows.Media;
    using NordaRen.Common.Models;

    /// <summary>
    /// 日志级别到颜色的转换器
    /// </summary>
    public class LogLevelToColorConverter : IValueConverter
    {
        /// <summary>
        /// 将日志级别转换为对应的颜色
        /// </summary>
        /// <param name="value">日志级别值</param>
        /// <param name="targetType">目标类型</param>
        /// <param name="parameter">参数</param>
        /// <param name="culture">文化信息</param>
        /// <returns>对应的颜色画刷</returns>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The type pattern fails for null and for boxed values of other types, and both fall
            // through to gray.
            if (value is LogLevel logLevel)
            {
                return logLevel switch
                {
                    LogLevel.Info => Brushes.Blue,
                    LogLevel.Warning => Brushes.Orange,
                    LogLevel.Error => Brushes.Red,
                    LogLevel.Success => Brushes.Green,
                    _ => Brushes.Gray
                };
            }

            // Gray doubles as the fallback for non-LogLevel input, so a wrong binding path shows
            // gray rather than an error.
            return Brushes.Gray;
        }

        /// <summary>
        /// 从颜色转换回日志级别（不支持）
        /// </summary>
        /// <param name="value">颜色值</param>
        /// <param name="targetType">目标类型</param>
        /// <param name="parameter">参数</param>
        /// <param name="culture">文化信息</param>
        /// <returns>不支持的操作</returns>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Called only by two-way bindings, which would throw here.
            throw new NotImplementedException();
        }
    }
}
