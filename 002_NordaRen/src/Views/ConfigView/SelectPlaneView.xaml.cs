/*
 * Forwards the view's Loaded event and the user's plane selections to SelectPlaneViewModel
 * commands; all other logic lives in the view model.
 */
using System.Windows.Controls;
using NordaRen.ViewModels.ConfigViewModel;

namespace NordaRen.Views
{
    /// <summary>
    /// 功能控制——工作面选择，下方区域显示所选工作面的说明
    /// </summary>
    public partial class SelectPlaneView : UserControl
    {
        public SelectPlaneView()
        {
            InitializeComponent();

            // Nothing runs if the DataContext is not a SelectPlaneViewModel.
            Loaded += (o, e) => (DataContext as SelectPlaneViewModel)?.LoadedCommand.Execute();
            // 仅响应用户的选择，不响应加载时的初始选中
            PlaneBox.SelectionChanged += (o, e) => { if (IsLoaded) (DataContext as SelectPlaneViewModel)?.PlaneChangedCommand.Execute(); };
        }
    }
}
