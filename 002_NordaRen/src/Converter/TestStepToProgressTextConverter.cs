/*
 * Provides a one-way WPF converter from the current TestStep to a Chinese progress message, one
 * per listed step. Note that a null or non-TestStep value shows the completed text, not the
 * preparing text. ConvertBack throws, so bindings using it must be one-way.
 */
namespace NordaRen.Converter
{
    using System;
    using System.Globalization;
    using System.Windows.Data;
    using NordaRen.Common.Models;

    /// <summary>
    /// 测试步骤到进度文本的值转换器
    /// </summary>
    public class TestStepToProgressTextConverter : IValueConverter
    {
        /// <summary>
        /// 将测试步骤转换为进度文本
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is TestStep step)
            {
                // A TestStep with no listed message shows the preparing text.
                return step switch
                {
                    TestStep.ChipReset => "芯片重置中...",
                    TestStep.RegisterConfig => "配置寄存器中...",
                    TestStep.AxisCalibration => "离轴校准中...",
                    TestStep.RegisterSave => "保存配置中...",
                    TestStep.ToothTest => "对齿测试中...",
                    TestStep.PlaneMagTest => "平面磁场测试中...",
                    _ => "准备中..."
                };
            }
            // Null also lands here, so clearing the bound step shows "test complete".
            return "测试完成";
        }

        /// <summary>
        /// 从文本转换回步骤（不支持）
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
