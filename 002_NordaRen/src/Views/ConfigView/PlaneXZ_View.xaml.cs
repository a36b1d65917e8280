/*
 * Code-behind for the XZ plane description page; it only loads its XAML.
 */
using System.Windows.Controls;

namespace NordaRen.Views
{
    /// <summary>
    /// XZ工作面说明
    /// </summary>
    public partial class PlaneXZ_View : UserControl
    {
        public PlaneXZ_View()
        {
            InitializeComponent();
        }
    }
}
