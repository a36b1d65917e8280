/*
 * Holds a wake-up AB delay enable flag, false at first, and when WakeUpABDelayEnableChangedCommand
 * runs publishes it as 1 or 0 on TransUshortDataEvent with source "WakeUpABDelayView".
 */
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;

using NordaRen.Events;

namespace NordaRen.ViewModels.ConfigViewModel
{
    internal class WakeUpABDelayViewModel : BindableBase
    {
        /// <summary>
        /// Defaults to false, so an unchanged view publishes 0 when the command runs.
        /// </summary>
        private bool _isWakeUpABDelayEnable;

        private readonly IEventAggregator eventAggregator;

        public WakeUpABDelayViewModel(IEventAggregator eventAggregator)
        {
            this.eventAggregator = eventAggregator;

            WakeUpABDelayEnableChangedCommand = new DelegateCommand(WakeUpABDelayEnableChanged);
        }

        private void WakeUpABDelayEnableChanged()
        {
            // Converts the flag to the ushort the event carries: true becomes 1 and false becomes
            // 0.
            ushort value = 0;
            if (IsWakeUpABDelayEnable)
            {
                value = 1;
            }
            else
            {
                value = 0;
            }

            eventAggregator.GetEvent<TransUshortDataEvent>().Publish(new UshortDataEventArgs { Data = value, Source = "WakeUpABDelayView" });
        }

        public DelegateCommand WakeUpABDelayEnableChangedCommand { init; get; }

        public bool IsWakeUpABDelayEnable
        {
            get => _isWakeUpABDelayEnable;
            set => SetProperty(ref _isWakeUpABDelayEnable, value);
        }
    }
}
