/*
 * Offers four sample frequency options, shown as 100, 150, 200 and 500 with codes 0 to 3, and
 * selects the first. WorkSampleFrequencyChangedCommand publishes the selected option's code on
 * TransUshortDataEvent with source "SetWorkSampleFrequencyView". There is no load command, so
 * nothing is published until that command runs.
 */
using System.Collections.Generic;
using System.Linq;

using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;

using NordaRen.Events;

namespace NordaRen.ViewModels.ConfigViewModel
{
    internal class SetWorkSampleFrequencyViewModel : BindableBase
    {
        private IList<ComboboxInfo> _workSampleFrequencies;
        private ComboboxInfo _selectedWorkSampleFrequency;

        private readonly IEventAggregator eventAggregator;

        public SetWorkSampleFrequencyViewModel(IEventAggregator eventAggregator)
        {
            this.eventAggregator = eventAggregator;

            // Each code is the option's list position, not the number displayed.
            WorkSampleFrequencies = new[]
            {
                new ComboboxInfo { Value = 0 ,ShowMessage="100" },
                new ComboboxInfo { Value = 1, ShowMessage = "150"},
                new ComboboxInfo { Value = 2, ShowMessage = "200" },
                new ComboboxInfo { Value = 3 ,ShowMessage = "500"}
            };

            SelectedWorkSampleFrequency = WorkSampleFrequencies.FirstOrDefault();
            WorkSampleFrequencyChangedCommand = new DelegateCommand(WorkSampleFrequencyChanged);
        }

        private void WorkSampleFrequencyChanged()
        {
            // Example: choosing "200" publishes 2, not 200.
            eventAggregator.GetEvent<TransUshortDataEvent>().Publish(new UshortDataEventArgs { Data = SelectedWorkSampleFrequency.Value, Source = "SetWorkSampleFrequencyView" });
        }

        public DelegateCommand WorkSampleFrequencyChangedCommand { init; get; }
        public IList<ComboboxInfo> WorkSampleFrequencies
        {
            get => _workSampleFrequencies;
            private set => SetProperty(ref _workSampleFrequencies, value);
        }

        public ComboboxInfo SelectedWorkSampleFrequency
        {
            get => _selectedWorkSampleFrequency;
            set => SetProperty(ref _selectedWorkSampleFrequency, value);
        }
    }
}
