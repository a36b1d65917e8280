/*
 * Publishes the rotation direction setting as a ushort on TransUshortDataEvent with source
 * "RotationDirectionView": 1 for reverse, 0 for normal. The property only holds the bound checkbox
 * state; RotationDirectionChangedCommand reads it and publishes.
 */
using NordaRen.Chip.GALMEZO5791StateMachine;
using NordaRen.Events;
using Prism.Commands;
using Prism.Events;
using Prism.Ioc;
using Prism.Mvvm;
using System;
using System.Windows;

namespace NordaRen.ViewModels.ConfigViewModel
{
    internal class RotationDirectionViewModel:BindableBase
    {
        /// <summary>
        /// 功能控制——转向功能变更
        /// </summary>
        public DelegateCommand RotationDirectionChangedCommand { get; init; }

        /// <summary>
        /// Starts false, so the normal direction (value 0) is the initial state.
        /// </summary>
        private bool _isRotationReverse;
        public bool IsRotationReverse
        {
            get { return _isRotationReverse; }
            set { SetProperty(ref _isRotationReverse, value); }
        }

        private readonly IEventAggregator eventAggregator;
        public RotationDirectionViewModel(IEventAggregator eventAggregator) 
        { 
            this.eventAggregator = eventAggregator;
            // 功能控制——转向功能变更
            RotationDirectionChangedCommand = new DelegateCommand(RotationDirectionChanged);
        }

        /// <summary>
        /// 功能控制——转向功能变更
        /// </summary>
        private void RotationDirectionChanged()
        {
            UInt16 value = 0;
            // Reads IsRotationReverse at the moment the command runs. For example, a checked box
            // gives 1 and an unchecked box gives 0.
            if (IsRotationReverse)
            {
                value = 1 ;
            }
            else
            {
                value = 0;
            }
            eventAggregator.GetEvent<TransUshortDataEvent>().Publish(new UshortDataEventArgs()
            {
                Data = value,
                Source = "RotationDirectionView"
            });
        }
    }
}
