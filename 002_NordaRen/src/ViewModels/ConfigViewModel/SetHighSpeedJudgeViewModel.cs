/*
 * Holds a high-speed judge code, default 6, and when HighSpeedJudgeChangedCommand runs publishes
 * the code minus one on TransUshortDataEvent with source "SetHighSpeedJudgeView".
 */
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;

using NordaRen.Events;

namespace NordaRen.ViewModels.ConfigViewModel
{
    internal class SetHighSpeedJudgeViewModel : BindableBase
    {
        private readonly IEventAggregator eventAggregator;

        private byte _HighSpeedJudgeCode = 6;

        public SetHighSpeedJudgeViewModel(IEventAggregator eventAggregator)
        {
            this.eventAggregator = eventAggregator;

            HighSpeedJudgeChangedCommand = new DelegateCommand(HighSpeedJudgeChange);
        }

        private void HighSpeedJudgeChange()
        {
            // The shift maps the one-based code to a zero-based value, so the default 6 is sent as
            // 5.
            eventAggregator.GetEvent<TransUshortDataEvent>().Publish(new UshortDataEventArgs { Data = (ushort)(HighSpeedJudgeCode - 1), Source = "SetHighSpeedJudgeView" });
        }

        public DelegateCommand HighSpeedJudgeChangedCommand { init; get; }

        public byte HighSpeedJudgeCode
        {
            get => _HighSpeedJudgeCode;
            set => SetProperty(ref _HighSpeedJudgeCode, value);
        }
    }
}
