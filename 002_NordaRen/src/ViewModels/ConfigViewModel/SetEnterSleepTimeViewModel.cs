/*
 * Holds an enter-sleep-time code, default 4, and when EnterSleepTimeChangedCommand runs publishes
 * the code minus one on TransUshortDataEvent with source "SetEnterSleepTimeView".
 */
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;

using NordaRen.Events;

namespace NordaRen.ViewModels.ConfigViewModel
{
    internal class SetEnterSleepTimeViewModel : BindableBase
    {
        private readonly IEventAggregator eventAggregator;

        private byte _enterSleepTimeCode = 4;
        public SetEnterSleepTimeViewModel(IEventAggregator eventAggregator)
        {
            this.eventAggregator = eventAggregator;

            EnterSleepTimeChangedCommand = new DelegateCommand(EnterSleepTimeChanged);
        }

        private void EnterSleepTimeChanged()
        {
            // The shift maps the one-based code to a zero-based value, so the default 4 is sent as
            // 3.
            eventAggregator.GetEvent<TransUshortDataEvent>().Publish(new UshortDataEventArgs { Data = (ushort)(EnterSleepTimeCode - 1), Source = "SetEnterSleepTimeView" });
        }

        public DelegateCommand EnterSleepTimeChangedCommand { init; get; }

        public byte EnterSleepTimeCode
        {
            get => _enterSleepTimeCode;
            set => SetProperty(ref _enterSleepTimeCode, value);
        }



    }
}
