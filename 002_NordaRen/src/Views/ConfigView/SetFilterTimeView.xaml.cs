/*
 * Code-behind for the filter window time setting; it only loads its XAML layout.
 */
using System.Windows.Controls;

namespace NordaRen.Views
{
    /// <summary>
    /// 功能控制——过滤窗口时间
    /// </summary>
    public partial class SetFilterTimeView : UserControl
    {
        public SetFilterTimeView()
        {
            InitializeComponent();
        }
    }
}
