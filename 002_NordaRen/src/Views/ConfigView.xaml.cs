/*
 * Code-behind for the configuration page; it only loads the XAML layout.
 */
using System.Windows.Controls;

namespace NordaRen.Views
{
    /// <summary>
    /// 功能配置页面：承载16项功能设置视图，每项写入其寄存器字段
    /// </summary>
    public partial class ConfigView : UserControl
    {
        public ConfigView()
        {
            InitializeComponent();
        }
    }
}
