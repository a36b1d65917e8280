/*
 * Holds a sleep sample time code, default 31, and on SleepSampleTimeChangeCommand publishes it on
 * TransUshortDataEvent with source "SetSleepSampleTimeView".
 */
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;

using NordaRen.Events;

namespace NordaRen.ViewModels.ConfigViewModel
{
    internal class SetSleepSampleTimeViewModel : BindableBase
    {
        private readonly IEventAggregator eventAggregator;

        private byte _sleepSampleTimeCode = 31;
        public SetSleepSampleTimeViewModel(IEventAggregator eventAggregator)
        {
            this.eventAggregator = eventAggregator;

            SleepSampleTimeChangeCommand = new DelegateCommand(SleepSampleTimeChange);
        }

        private void SleepSampleTimeChange()
        {
            // Unlike the other code view models here, this one publishes the code as is, without
            // subtracting one: the default 31 is sent as 31.
            eventAggregator.GetEvent<TransUshortDataEvent>().Publish(new UshortDataEventArgs { Data = SleepSampleTimeCode, Source = "SetSleepSampleTimeView" });
        }

        public DelegateCommand SleepSampleTimeChangeCommand { init; get; }

        public byte SleepSampleTimeCode
        {
            get => _sleepSampleTimeCode;
            set => SetProperty(ref _sleepSampleTimeCode, value);
        }
    }
}
