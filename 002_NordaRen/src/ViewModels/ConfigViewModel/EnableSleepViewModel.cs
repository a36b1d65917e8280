/*
 * Publishes the sleep-enable checkbox state as a 0 or 1 ushort on the shared TransUshortDataEvent,
 * tagged with the source string "EnableSleepView". The bound property only stores the value, and
 * nothing is sent until SleepEnableChangedCommand runs.
 */
using NordaRen.Events;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using System;

namespace NordaRen.ViewModels.ConfigViewModel
{
    internal class EnableSleepViewModel:BindableBase
    {
        /// <summary>
        /// 功能控制——睡眠模式使能状态的变更
        /// </summary>
        public DelegateCommand SleepEnableChangedCommand { get; init; }

        /// <summary>
        /// Starts true, so the control shows sleep enabled before any value has been published.
        /// </summary>
        private bool _isSleepEnable=true;
        public bool IsSleepEnable
        {
            get { return _isSleepEnable; }
            set { SetProperty(ref _isSleepEnable, value); }
        }

        private readonly IEventAggregator eventAggregator;
        public EnableSleepViewModel(IEventAggregator eventAggregator) 
        { 
            this.eventAggregator = eventAggregator;
            // 功能控制——睡眠模式使能状态的变更
            SleepEnableChangedCommand = new DelegateCommand(SleepEnableChanged);
        }

        
        /// <summary>
        /// 功能控制——睡眠模式使能状态的变更
        /// </summary>
        private void SleepEnableChanged()
        {
            UInt16 value = 0;
            // Maps true to 1 and false to 0; one of the two branches always overwrites the initial
            // 0.
            if (IsSleepEnable)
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
                Source = "EnableSleepView"
            });
        }
    }
}
