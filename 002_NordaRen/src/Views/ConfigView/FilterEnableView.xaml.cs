/*
 * Code-behind for the filter window enable setting; it only loads its XAML.
 */
using System.Windows.Controls;

namespace NordaRen.Views
{
    /// <summary>
    /// 功能控制——过滤窗口使能
    /// </summary>
    public partial class FilterEnableView : UserControl
    {
        public FilterEnableView()
        {
            InitializeComponent();
        }
    }
}
