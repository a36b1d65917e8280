/*
 * Code-behind for the wake-up AB delay enable setting; it only loads its XAML layout.
 */
using System.Windows.Controls;

namespace NordaRen.Views
{
    /// <summary>
    /// 功能控制——唤醒后AB延时使能
    /// </summary>
    public partial class WakeUpABDelayView : UserControl
    {
        public WakeUpABDelayView()
        {
            InitializeComponent();
        }
    }
}
