/*
 * Code-behind for the wake-up threshold setting; it only loads its XAML layout.
 */
using System.Windows.Controls;

namespace NordaRen.Views
{
    /// <summary>
    /// 功能控制——唤醒阈值
    /// </summary>
    public partial class WakeUpThresholdView : UserControl
    {
        public WakeUpThresholdView()
        {
            InitializeComponent();
        }
    }
}
