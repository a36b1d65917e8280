/*
 * Code-behind for the rotation direction setting; it only loads its XAML layout.
 */
using System.Windows.Controls;

namespace NordaRen.Views
{
    /// <summary>
    /// 功能控制——旋转方向
    /// </summary>
    public partial class RotationDirectionView : UserControl
    {
        public RotationDirectionView()
        {
            InitializeComponent();
        }
    }
}
