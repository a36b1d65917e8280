/*
 * Holds an interval count code, default 24, and on IntervalCountChangeCommand publishes the code
 * minus one on TransUshortDataEvent tagged "SetToothNumberView".
 */
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;

using NordaRen.Events;

namespace NordaRen.ViewModels.ConfigViewModel
{
    internal class SetToothNumberViewModel : BindableBase
    {
        private readonly IEventAggregator eventAggregator;

        private byte _intervalCountCode = 24;
        public SetToothNumberViewModel(IEventAggregator eventAggregator)
        {
            this.eventAggregator = eventAggregator;

            IntervalCountChangeCommand = new DelegateCommand(IntervalCountChange);
        }

        private void IntervalCountChange()
        {
            // The shift maps the one-based code to a zero-based value, so the default 24 is sent
            // as 23.
            eventAggregator.GetEvent<TransUshortDataEvent>().Publish(new UshortDataEventArgs { Data = (ushort)(IntervalCountCode - 1), Source = "SetToothNumberView" });
        }

        public DelegateCommand IntervalCountChangeCommand { init; get; }

        public byte IntervalCountCode
        {
            get => _intervalCountCode;
            set => SetProperty(ref _intervalCountCode, value);
        }
    }
}
