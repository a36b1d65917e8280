/*
 * Code-behind for the sleep enable setting; it only loads its XAML.
 */
using System.Windows.Controls;

namespace NordaRen.Views
{
    /// <summary>
    /// 功能控制——睡眠使能
    /// </summary>
    public partial class EnableSleepView : UserControl
    {
        public EnableSleepView()
        {
            InitializeComponent();
        }
    }
}
