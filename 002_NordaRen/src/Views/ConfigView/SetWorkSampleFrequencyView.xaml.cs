/*
 * Forwards changes in the frequency box to SetWorkSampleFrequencyViewModel's command; the IsLoaded
 * check drops selections made while the XAML and bindings are still being set up.
 */
using System.Windows.Controls;
using NordaRen.ViewModels.ConfigViewModel;

namespace NordaRen.Views
{
    /// <summary>
    /// 功能控制——工作采样频率
    /// </summary>
    public partial class SetWorkSampleFrequencyView : UserControl
    {
        public SetWorkSampleFrequencyView()
        {
            InitializeComponent();

            // 仅响应用户的选择，不响应加载时的初始选中
            FrequencyBox.SelectionChanged += (o, e) => { if (IsLoaded) (DataContext as SetWorkSampleFrequencyViewModel)?.WorkSampleFrequencyChangedCommand.Execute(); };
        }
    }
}
