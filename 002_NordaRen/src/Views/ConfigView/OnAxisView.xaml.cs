/*
 * Code-behind for the on-axis description page; it only loads its XAML.
 */
using System.Windows.Controls;

namespace NordaRen.Views
{
    /// <summary>
    /// 在轴模式说明
    /// </summary>
    public partial class OnAxisView : UserControl
    {
        public OnAxisView()
        {
            InitializeComponent();
        }
    }
}
