/*
 * Code-behind for the interval output method setting; it only loads its XAML layout.
 */
using System.Windows.Controls;

namespace NordaRen.Views
{
    /// <summary>
    /// 功能控制——间隔输出方式
    /// </summary>
    public partial class IntervalOutMethodView : UserControl
    {
        public IntervalOutMethodView()
        {
            InitializeComponent();
        }
    }
}
