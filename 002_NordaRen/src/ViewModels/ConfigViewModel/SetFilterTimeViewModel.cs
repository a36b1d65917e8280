/*
 * Holds a filter time code as a ushort, default 150, and on FilterTimeChangedCommand publishes the
 * code minus one on TransUshortDataEvent tagged "SetFilterTimeView".
 */
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;

using NordaRen.Events;

namespace NordaRen.ViewModels.ConfigViewModel
{
    internal class SetFilterTimeViewModel : BindableBase
    {
        private readonly IEventAggregator eventAggregator;

        private ushort _FilterTimeCode = 150;

        public SetFilterTimeViewModel(IEventAggregator eventAggregator)
        {
            this.eventAggregator = eventAggregator;

            FilterTimeChangedCommand = new DelegateCommand(FilterTimeChanged);
        }

        private void FilterTimeChanged()
        {
            // Example: the default 150 is sent as 149; the int result of the subtraction is cast
            // back to ushort.
            eventAggregator.GetEvent<TransUshortDataEvent>().Publish(new UshortDataEventArgs { Data = (ushort)(FilterTimeCode - 1), Source = "SetFilterTimeView" });
        }

        public DelegateCommand FilterTimeChangedCommand { init; get; }

        public ushort FilterTimeCode
        {
            get => _FilterTimeCode;
            set => SetProperty(ref _FilterTimeCode, value);
        }
    }
}
