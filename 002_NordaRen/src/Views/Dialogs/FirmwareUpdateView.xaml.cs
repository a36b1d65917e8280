/*
 * Code-behind for the firmware update dialog; the view only loads its XAML.
 */
using System.Windows.Controls;

namespace NordaRen.Views.Dialogs
{
    /// <summary>
    /// SCB固件更新对话框
    /// </summary>
    public partial class FirmwareUpdateView : UserControl
    {
        public FirmwareUpdateView()
        {
            InitializeComponent();
        }
    }
}
