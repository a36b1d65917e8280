/*
 * Code-behind for the YZ plane description page; it only loads its XAML.
 */
using System.Windows.Controls;

namespace NordaRen.Views
{
    /// <summary>
    /// YZ工作面说明
    /// </summary>
    public partial class PlaneYZ_View : UserControl
    {
        public PlaneYZ_View()
        {
            InitializeComponent();
        }
    }
}
