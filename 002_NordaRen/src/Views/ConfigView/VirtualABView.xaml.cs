/*
 * Code-behind for the virtual AB enable setting; it only loads its XAML.
 */
using System.Windows.Controls;

namespace NordaRen.Views
{
    /// <summary>
    /// 功能控制——虚拟AB使能
    /// </summary>
    public partial class VirtualABView : UserControl
    {
        public VirtualABView()
        {
            InitializeComponent();
        }
    }
}
