/*
 * Holds a wake-up threshold code, default 2, and on WakeUpThresholdChangedCommand publishes the
 * code minus one on TransUshortDataEvent tagged "WakeUpThresholdView".
 */
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;

using NordaRen.Events;

namespace NordaRen.ViewModels.ConfigViewModel
{
    internal class WakeUpThresholdViewModel : BindableBase
    {
        private readonly IEventAggregator eventAggregator;

        private byte _WakeUpThresholdCode = 2;
        public WakeUpThresholdViewModel(IEventAggregator eventAggregator)
        {
            this.eventAggregator = eventAggregator;

            WakeUpThresholdChangedCommand = new DelegateCommand(WakeUpThresholdChanged);
        }

        private void WakeUpThresholdChanged()
        {
            // The shift maps the one-based code to a zero-based value, so the default 2 is sent as
            // 1.
            eventAggregator.GetEvent<TransUshortDataEvent>().Publish(new UshortDataEventArgs { Data = (ushort)(WakeUpThresholdCode - 1), Source = "WakeUpThresholdView" });
        }

        public DelegateCommand WakeUpThresholdChangedCommand { init; get; }

        public byte WakeUpThresholdCode
        {
            get => _WakeUpThresholdCode;
            set => SetProperty(ref _WakeUpThresholdCode, value);
        }
    }
}
