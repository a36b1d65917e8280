/*
 * Code-behind for the sleep sample time setting; it only loads its XAML layout.
 */
using System.Windows.Controls;

namespace NordaRen.Views
{
    /// <summary>
    /// 功能控制——睡眠采样时间
    /// </summary>
    public partial class SetSleepSampleTimeView : UserControl
    {
        public SetSleepSampleTimeView()
        {
            InitializeComponent();
        }
    }
}
