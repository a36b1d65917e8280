/*
 * Code-behind for the XY plane description page; it only loads its XAML.
 */
using System.Windows.Controls;

namespace NordaRen.Views
{
    /// <summary>
    /// XY工作面说明
    /// </summary>
    public partial class PlaneXY_View : UserControl
    {
        public PlaneXY_View()
        {
            InitializeComponent();
        }
    }
}
