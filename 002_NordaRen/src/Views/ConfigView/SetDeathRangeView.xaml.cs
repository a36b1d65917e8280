/*
 * Code-behind for the dead zone size setting; it only loads its XAML.
 */
using System.Windows.Controls;

namespace NordaRen.Views
{
    /// <summary>
    /// 功能控制——死区大小
    /// </summary>
    public partial class SetDeathRangeView : UserControl
    {
        public SetDeathRangeView()
        {
            InitializeComponent();
        }
    }
}
