/*
 * Publishes the interval output choice as a ushort on TransUshortDataEvent with source
 * "IntervalOutMethodView": 1 when the AB option is selected, 0 for the angle option. Only
 * IntervalOutChangedCommand publishes; changing IsABOutSelected by itself does not.
 */
using NordaRen.Events;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using System;

namespace NordaRen.ViewModels.ConfigViewModel
{
    internal class IntervalOutMethodViewModel:BindableBase
    {
        /// <summary>
        /// 功能控制——间隔输出方式的变更
        /// </summary>
        public DelegateCommand IntervalOutChangedCommand { get; init; }

        /// <summary>
        /// Defaults to true, so the AB option (value 1) is shown as selected at start.
        /// </summary>
        private bool _isABOutSelected=true;
        public bool IsABOutSelected
        {
            get { return _isABOutSelected; }
            set { SetProperty(ref _isABOutSelected, value); }
        }

        private readonly IEventAggregator eventAggregator;
        public IntervalOutMethodViewModel(IEventAggregator eventAggregator) 
        { 
            this.eventAggregator = eventAggregator;
            // 功能控制——间隔输出方式的变更
            IntervalOutChangedCommand = new DelegateCommand(IntervalOutChanged);
        }

        /// <summary>
        /// 功能控制——间隔输出方式的变更
        /// </summary>
        private void IntervalOutChanged()
        {
            UInt16 value = 0;
            // Any state other than AB selected is sent as 0, the angle choice.
            if (IsABOutSelected)
            {
                value = 1;//ABOut
            }
            else
            {
                value = 0;//Angle
            }
            eventAggregator.GetEvent<TransUshortDataEvent>().Publish(new UshortDataEventArgs()
            {
                Data = value,
                Source = "IntervalOutMethodView"
            });
        }
    }
}
