/*
 * Code-behind for the off-axis calibration dialog; the view only loads its XAML.
 */
using System.Windows.Controls;

namespace NordaRen.Views.Dialogs
{
    /// <summary>
    /// 离轴校准对话框
    /// </summary>
    public partial class EnterOffAxisCalibrationView : UserControl
    {
        public EnterOffAxisCalibrationView()
        {
            InitializeComponent();
        }
    }
}
