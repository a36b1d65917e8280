/*
 * Switches the on/off axis region between the on-axis and off-axis views. It publishes the choice
 * as 1 for on-axis or 0 for off-axis, tagged "SetOnOffAxisView". LoadedCommand runs the same
 * handler as a change, so the default on-axis state shows OnAxisView and publishes 1 as soon as
 * the view loads.
 */
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;

using NordaRen.Events;
using NordaRen.RegionManager;

namespace NordaRen.ViewModels.ConfigViewModel
{
    internal class SetOnOffAxisViewModel : BindableBase
    {
        /// <summary>
        /// Starts true, so the first load selects the on-axis view.
        /// </summary>
        private bool _isOnAxisSelected = true;

        private readonly IRegionManager regionManager;
        private readonly IEventAggregator eventAggregator;
        public SetOnOffAxisViewModel(IRegionManager regionManager, IEventAggregator eventAggregator)
        {
            this.regionManager = regionManager;
            this.eventAggregator = eventAggregator;

            OnOffAxisChangedCommand = new DelegateCommand(OnOffAxisChanged);
            LoadedCommand = new DelegateCommand(Loaded);
        }

        private void OnOffAxisChanged()
        {
            ushort value = 0;
            // The same flag chooses both the view and the published value, so the two always
            // agree.
            if (IsOnAxisSelected)
            {
                regionManager.Regions[PrismManager.SelectOnOffAxisRegionName].RequestNavigate("OnAxisView");
                value = 1;
            }
            else
            {
                regionManager.Regions[PrismManager.SelectOnOffAxisRegionName].RequestNavigate("OffAxisView");
                value = 0;
            }

            eventAggregator.GetEvent<TransUshortDataEvent>().Publish(new UshortDataEventArgs { Data = value, Source = "SetOnOffAxisView" });

        }

        private void Loaded()
        {
            OnOffAxisChanged();
        }

        public DelegateCommand OnOffAxisChangedCommand { init; get; }
        public DelegateCommand LoadedCommand { init;get; }
        public bool IsOnAxisSelected
        {
            get => _isOnAxisSelected;
            set => SetProperty(ref _isOnAxisSelected, value);
        }
    }
}
