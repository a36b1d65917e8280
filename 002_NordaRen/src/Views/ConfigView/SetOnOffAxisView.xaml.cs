/*
 * Runs SetOnOffAxisViewModel's LoadedCommand each time the view loads; with any other DataContext,
 * nothing happens.
 */
using System.Windows.Controls;
using NordaRen.ViewModels.ConfigViewModel;

namespace NordaRen.Views
{
    /// <summary>
    /// 功能控制——在轴/离轴模式，下方区域显示所选模式的说明
    /// </summary>
    public partial class SetOnOffAxisView : UserControl
    {
        public SetOnOffAxisView()
        {
            InitializeComponent();

            Loaded += (o, e) => (DataContext as SetOnOffAxisViewModel)?.LoadedCommand.Execute();
        }
    }
}
