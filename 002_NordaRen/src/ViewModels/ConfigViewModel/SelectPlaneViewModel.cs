/*
 * View model for choosing one of three planes. It builds the XY, YZ and XZ options with codes 0 to
 * 2 and selects XY first. PlaneChangedCommand navigates the plane region to the matching view,
 * then publishes the code on TransUshortDataEvent tagged with the source name. LoadedCommand only
 * shows the XY view and publishes nothing, so the event first fires when the plane command runs.
 */
using System.Collections.Generic;
using System.Linq;

using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;

using NordaRen.Events;
using NordaRen.RegionManager;

namespace NordaRen.ViewModels.ConfigViewModel
{
    internal class SelectPlaneViewModel : BindableBase
    {
        private IList<ComboboxInfo> _planes;
        private ComboboxInfo _selectedPlane;

        private readonly IRegionManager regionManager;
        private readonly IEventAggregator eventAggregator;
        public SelectPlaneViewModel(IRegionManager regionManager,IEventAggregator eventAggregator)
        {
            this.regionManager = regionManager;
            this.eventAggregator = eventAggregator;

            Planes = new[]
            {
                new ComboboxInfo { Value = 0 , ShowMessage="XY" },
                new ComboboxInfo { Value = 1, ShowMessage = "YZ" },
                new ComboboxInfo { Value = 2, ShowMessage = "XZ" }
            };

            SelectedPlane = Planes.FirstOrDefault();
            PlaneChangedCommand = new DelegateCommand(PlaneChanged);
            LoadedCommand = new DelegateCommand(Loaded);
        }

        private void PlaneChanged()
        {
            // Codes outside 0 to 2 leave the region unchanged, yet the code is still published
            // below.
            switch (SelectedPlane.Value)
            {
                case 0:
                    regionManager.Regions[PrismManager.SelectPlaneRegionName].RequestNavigate("PlaneXY_View");
                    break;
                case 1:
                    regionManager.Regions[PrismManager.SelectPlaneRegionName].RequestNavigate("PlaneYZ_View");
                    break;
                case 2:
                    regionManager.Regions[PrismManager.SelectPlaneRegionName].RequestNavigate("PlaneXZ_View");
                    break;
                default:
                    break;
            }

            // Published after navigation is requested; the Value sent is the option code, e.g. YZ
            // sends 1.
            eventAggregator.GetEvent<TransUshortDataEvent>().Publish(new UshortDataEventArgs { Data = SelectedPlane.Value, Source = "SelectPlaneView" });
        }

        private void Loaded()
        {
            // Matches the default XY selection without publishing.
            regionManager.Regions[PrismManager.SelectPlaneRegionName].RequestNavigate("PlaneXY_View");
        }

        public DelegateCommand PlaneChangedCommand { init; get; }
        public DelegateCommand LoadedCommand { init; get; }
        public IList<ComboboxInfo> Planes
        {
            get => _planes;
            private set => SetProperty(ref _planes, value);
        }

        public ComboboxInfo SelectedPlane
        {
            get => _selectedPlane;
            set => SetProperty(ref _selectedPlane, value);
        }
    }


    /// <summary>
    /// Option item for combo boxes: Value is the code that gets published and ShowMessage is the
    /// text displayed.
    /// </summary>
    public class ComboboxInfo
    {
        public ushort Value { get; set; }

        public string ShowMessage { get; set; }
    }
}
