/*
 * Publishes the filter-enable checkbox state as a 0 or 1 ushort on TransUshortDataEvent with
 * source "FilterEnableView". Setting FilterEnable alone sends nothing; only
 * FilterEnableChangedCommand publishes.
 */
using NordaRen.Events;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using System;

namespace NordaRen.ViewModels.ConfigViewModel
{
    internal class FilterEnableViewModel:BindableBase
    {
        /// <summary>
        /// 功能控制——滤波使能状态的变更
        /// </summary>
        public DelegateCommand FilterEnableChangedCommand { get; init; }

        /// <summary>
        /// Not initialised, so it starts false and the control shows filtering disabled.
        /// </summary>
        private bool _filterEnable;
        public bool FilterEnable
        {
            get { return _filterEnable; }
            set { SetProperty(ref _filterEnable, value); }
        }

        private readonly IEventAggregator eventAggregator;
        public FilterEnableViewModel(IEventAggregator eventAggregator) 
        { 
            this.eventAggregator = eventAggregator;
            // 功能控制——滤波使能状态的变更
            FilterEnableChangedCommand = new DelegateCommand(FilterEnableChanged);
        }

        
        /// <summary>
        /// 功能控制——滤波使能状态的变更
        /// </summary>
        private void FilterEnableChanged()
        {
            UInt16 value = 0;
            // True sends 1 and false sends 0, using whatever the binding last wrote into
            // FilterEnable.
            if (FilterEnable)
            {
                value = 1;
            }
            else
            {
                value = 0;
            }
            eventAggregator.GetEvent<TransUshortDataEvent>().Publish(new UshortDataEventArgs() 
            {
                Data = value,
                Source = "FilterEnableView"
            });
        }
    }
}
