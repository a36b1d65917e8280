/*
 * Code-behind for the high speed judge setting; it only loads its XAML layout.
 */
using System.Windows.Controls;

namespace NordaRen.Views
{
    /// <summary>
    /// 功能控制——高速判定
    /// </summary>
    public partial class SetHighSpeedJudgeView : UserControl
    {
        public SetHighSpeedJudgeView()
        {
            InitializeComponent();
        }
    }
}
