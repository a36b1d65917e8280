/*
 * Code-behind for the off-axis description page; it only loads its XAML.
 */
using System.Windows.Controls;

namespace NordaRen.Views
{
    /// <summary>
    /// 离轴模式说明
    /// </summary>
    public partial class OffAxisView : UserControl
    {
        public OffAxisView()
        {
            InitializeComponent();
        }
    }
}
