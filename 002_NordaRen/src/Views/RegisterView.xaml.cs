/*
 * Loads the register page's user control from its XAML; the constructor does nothing beyond
 * InitializeComponent.
 */
using System.Windows.Controls;

namespace NordaRen.Views
{
    /// <summary>
    /// 寄存器页面：GALMEZO5791 全部寄存器的十六进制、十进制、位域和单个位的读写
    /// </summary>
    public partial class RegisterView : UserControl
    {
        public RegisterView()
        {
            InitializeComponent();
        }
    }
}
