/*
 * Holds a death range code, default 3, and on DeathRangeChangedCommand publishes the code minus
 * one on TransUshortDataEvent tagged "SetDeathRangeView".
 */
using Prism.Commands;
using Prism.Mvvm;
using Prism.Events;

using NordaRen.Events;

namespace NordaRen.ViewModels.ConfigViewModel
{
    internal class SetDeathRangeViewModel : BindableBase
    {
        private readonly IEventAggregator eventAggregator;

        private byte _DeathRangeCode = 3;

        public SetDeathRangeViewModel(IEventAggregator eventAggregator)
        {
            this.eventAggregator = eventAggregator;

            DeathRangeChangedCommand = new DelegateCommand(DeathRangeChange);    
        }

        private void DeathRangeChange()
        {
            // Example: the default code 3 is published as 2, so code 1 maps to 0; the int result
            // of the subtraction is cast back to ushort.
            eventAggregator.GetEvent<TransUshortDataEvent>().Publish(new UshortDataEventArgs { Data = (ushort)(DeathRangeCode - 1), Source = "SetDeathRangeView" });
        }

        public DelegateCommand DeathRangeChangedCommand { init; get; }

        public byte DeathRangeCode
        {
            get => _DeathRangeCode;
            set => SetProperty(ref _DeathRangeCode, value);
        }
    }
}
