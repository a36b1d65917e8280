/*
 * Code-behind for the tooth number setting; it only loads its XAML.
 */
using System.Windows.Controls;

namespace NordaRen.Views
{
    /// <summary>
    /// 功能控制——齿数
    /// </summary>
    public partial class SetToothNumberView : UserControl
    {
        public SetToothNumberView()
        {
            InitializeComponent();
        }
    }
}
