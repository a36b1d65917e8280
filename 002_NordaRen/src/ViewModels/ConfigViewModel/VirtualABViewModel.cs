/*
 * Holds a virtual AB enable flag, false at first, and when VirtualABEnableChangedCommand runs
 * publishes it as 1 or 0 on TransUshortDataEvent tagged "VirtualABView".
 */
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;

using NordaRen.Events;

namespace NordaRen.ViewModels.ConfigViewModel
{
    internal class VirtualABViewModel : BindableBase
    {
        /// <summary>
        /// Defaults to false, so an unchanged view publishes 0 when the command runs.
        /// </summary>
        private bool _virtualABEnable;

        private readonly IEventAggregator eventAggregator;

        public VirtualABViewModel(IEventAggregator eventAggregator)
        {
            this.eventAggregator = eventAggregator;

            VirtualABEnableChangedCommand = new DelegateCommand(VirtualABEnableChanged);
        }

        private void VirtualABEnableChanged()
        {
            // Converts the flag to the ushort the event carries: true becomes 1 and false becomes
            // 0.
            ushort value = 0;
            if (VirtualABEnable)
            {
                value = 1;
            }
            else
            {
                value = 0;
            }

            eventAggregator.GetEvent<TransUshortDataEvent>().Publish(new UshortDataEventArgs { Data = value, Source = "VirtualABView" });
        }

        public DelegateCommand VirtualABEnableChangedCommand { init; get; }
        public bool VirtualABEnable
        {
            get => _virtualABEnable;
            set => SetProperty(ref _virtualABEnable, value);
        }
    }
}
