/*
 * Code-behind for the enter-sleep time setting; it only loads its XAML layout.
 */
using System.Windows.Controls;

namespace NordaRen.Views
{
    /// <summary>
    /// 功能控制——进入睡眠时间
    /// </summary>
    public partial class SetEnterSleepTimeView : UserControl
    {
        public SetEnterSleepTimeView()
        {
            InitializeComponent();
        }
    }
}
