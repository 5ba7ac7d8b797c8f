/*
 * The main page's view model. It holds the child view models given to its constructor
 * (TachoViewModel, ModeViewModel, SettingsViewModel, TripViewModel, BluetoothDeviceListViewModel)
 * so the page can bind to each, builds the side menu and exposes three commands. The commands
 * change no view state directly: closing the menu and the start without a sensor are sent through
 * IAnimationService as AnimationController messages, and connecting hands off to the device list's
 * search command.
 */
using System.Collections.Generic;
using CallaVik.Const;
using CallaVik.Model;
using CallaVik.Services;
using CallaVik.Templates;
using Xamarin.CommunityToolkit.ObjectModel;
using Xamarin.Forms;
using Xamarin.Forms.Shapes;
using ZalteVo.RESX;
using ZalteVo.Services;

namespace CallaVik.ViewModels
{
    public class MainPageViewModel : ObservableObject
    {
        string _title = "CALNORA Speed";
        bool _useSafeArea = true;
        Thickness _marginTop;
        Command _showHideMenue;
        Command _connectBT;
        Command _goToShop;

        public string Title { get => _title; set => SetProperty(ref _title, value); }
        public bool UseSafeArea { get => _useSafeArea; set => SetProperty(ref _useSafeArea, value); }
        public Thickness MarginTop { get => _marginTop; set => SetProperty(ref _marginTop, value); }

        /// <summary>
        /// Ids 1 to 7 in the order NavigateFromMenue reads them.
        /// </summary>
        public List<Menu> MyMenu { get; }

        public IAnimationService AnimationService { get; }
        public TachoViewModel TachoViewModel { get; }
        public ModeViewModel ModeViewModel { get; }
        public SettingsViewModel SettingsViewModel { get; }
        public TripViewModel TripViewModel { get; }
        public BluetoothDeviceListViewModel BluetoothDeviceListViewModel { get; }

        public Command ShowHideMenue => _showHideMenue ?? (_showHideMenue = new Command(ExecuteShowHideMenue));

        public Command ConnectBT => _connectBT ?? (_connectBT = new Command(ExecuteConnectBT));

        public Command GoToShop => _goToShop ?? (_goToShop = new Command(ExecuteGoToShop));

        public MainPageViewModel(IAnimationService animationService, TachoViewModel tachoViewModel, ModeViewModel modeViewModel,
            SettingsViewModel settingsViewModel, TripViewModel tripViewModel, BluetoothDeviceListViewModel bluetoothDeviceListViewModel)
        {
            AnimationService = animationService;
            TachoViewModel = tachoViewModel;
            ModeViewModel = modeViewModel;
            SettingsViewModel = settingsViewModel;
            TripViewModel = tripViewModel;
            BluetoothDeviceListViewModel = bluetoothDeviceListViewModel;

            // Each entry's icon is path markup parsed once here into a Geometry.
            MyMenu = new List<Menu>
            {
                NewMenu(1, AppResources.MConnect, "M17.71 7.71L12 2h-1v7.59L6.41 5 5 6.41 10.59 12 5 17.59 6.41 19 11 14.41V22h1l5.71-5.71-4.3-4.29 4.3-4.29z"),
                NewMenu(2, AppResources.MSHOP, "M3 6h18l-2 10H5z"),
                NewMenu(3, AppResources.MTechnicalS, "M12 2a10 10 0 1 0 0 20a10 10 0 1 0 0-20z"),
                NewMenu(4, AppResources.MInstallationS, "M4 4h16v16H4z"),
                NewMenu(5, AppResources.MCustomerC, "M2 5h20v14H2zM2 5l10 7 10-7"),
                NewMenu(6, AppResources.MAboutUs, "M11 7h2v2h-2zM11 11h2v6h-2z"),
                NewMenu(7, AppResources.MSettings, "M3 5h18v2H3zM3 11h18v2H3zM3 17h18v2H3z"),
            };
        }

        /// <summary>
        /// Closes the open menu.
        /// </summary>
        private void ExecuteShowHideMenue(object objParam)
        {
            // Sends a Stop for the menu-click animation name; whatever subscribes to the animation
            // service does the closing.
            AnimationService.SendStartAnimation(new AnimationController { ElementName = ElementAnimationNamen.AnimateMenueClicked, Mode = Model.Mode.Stop });
        }

        /// <summary>
        /// Opens the device list and searches, as the list's own search does.
        /// </summary>
        private void ExecuteConnectBT(object objParam)
        {
            // Runs the device list's SearchCommand with false as its parameter.
            BluetoothDeviceListViewModel.SearchCommand.Execute(false);
        }

        /// <summary>
        /// Starts without a sensor: demo mode is saved and the normal start runs.
        /// </summary>
        private void ExecuteGoToShop(object objParam)
        {
            // DemoMode is saved before the animation request, so code reacting to it reads the new
            // setting.
            AppSettingsService.DemoMode = true;
            AppSettingsService.SaveSettings();
            AnimationService.SendStartAnimation(new AnimationController { ElementName = ElementAnimationNamen.AnimateBTConnected, Mode = Model.Mode.Start, RequestAccess = true });
        }

        /// <summary>
        /// Builds a menu entry, using PathGeometryConverter to turn the icon's path markup into a
        /// Geometry.
        /// </summary>
        private static Menu NewMenu(int id, string name, string icon) =>
            new Menu { Id = id, Name = name, Icon = (Geometry)new PathGeometryConverter().ConvertFromInvariantString(icon) };
    }
}
