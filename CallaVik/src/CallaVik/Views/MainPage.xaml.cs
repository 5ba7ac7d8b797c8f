/*
 * Code-behind for the main page that runs the start-up sequence, reacts to Bluetooth connection
 * changes, and drives the side menu and the tacho buttons that slide panels in and out. The
 * constructor resolves services from the Shiny host and subscribes to Bluetooth and
 * animation-service events. With no stored device UUID, a warning dialog appears first, then a
 * background video plays and the bottom buttons fade in. Otherwise the normal start fades in the
 * tacho and requests GPS access. CurrentTemplate holds the panel chosen through the tacho. A panel
 * is hidden by sliding it right by 360 and then parking it at -360, so that the next
 * TranslateTo(0, …) brings it in from the left.
 */
using Shiny;
using Shiny.BluetoothLE;
using Shiny.Locations;
using Shiny.Notifications;
using CallaVik.Enums;
using CallaVik.Interfaces;
using CallaVik.Model;
using CallaVik.Services;
using CallaVik.Templates;
using CallaVik.ViewModels;
using ZalteVo.Model;
using ZalteVo.Services;
using ZalteVo.Views;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CallaVik.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MainPage : ContentPage
    {
        #region Fields

        /// <summary>
        /// Vertical offset for the tacho: it moves to -73 while a template panel is shown and back
        /// to 0 when the panel closes.
        /// </summary>
        private const double TachoTranslatePosition = 73d;

        /// <summary>
        /// Fade duration in milliseconds used by the normal start sequence.
        /// </summary>
        private uint defaultSpeed = 2000;

        /// <summary>
        /// Duration in milliseconds of the menu opening animation and of the bottom-button fades
        /// around it; closing the menu uses a literal 300.
        /// </summary>
        private uint menueSpeed = 300;

        private Easing defaultEasing = Easing.Linear;

        private MainPageViewModel viewModel;

        #endregion

        #region Properties

        public ISoundManager SoundManager { get; private set; }

        /// <summary>
        /// Subscription to GPS access-status changes. It is disposed once access becomes available,
        /// or when a repeated Android request is still refused.
        /// </summary>
        public IDisposable AccessStatusDisposable { get; private set; }

        public IAnimationService AnimationService { get; }

        public INotificationManager Notifications { get; }

        public NavigationPage NavigationPage { get; }

        public IPermissionService PermissionService { get; }

        public IBluetoothService BluetoothService { get; }

        public IGpsService GpsService { get; }

        /// <summary>
        /// The panel last chosen through a tacho button. It stays null until one is chosen, and the
        /// INFO button sets it back to null.
        /// </summary>
        public VisualElement CurrentTemplate { get; private set; }

        /// <summary>
        /// Set to true when the background video's MediaEnded handler runs.
        /// </summary>
        public bool VideoPlayFinisch { get; private set; }

        #endregion

        #region Constructor

        /// <summary>
        /// Initialize
        /// </summary>
        public MainPage()
        {
            InitializeComponent();

            // Every service comes from the Shiny container, so each must be registered before this
            // page is constructed.
            BluetoothService = Shiny.ShinyHost.Resolve<IBluetoothService>();
            GpsService = Shiny.ShinyHost.Resolve<IGpsService>();
            AnimationService = Shiny.ShinyHost.Resolve<IAnimationService>();
            Notifications = Shiny.ShinyHost.Resolve<INotificationManager>();
            NavigationPage = Shiny.ShinyHost.Resolve<NavigationPage>();
            PermissionService = Shiny.ShinyHost.Resolve<IPermissionService>();
            // The resolved view model is both kept in the field and used as the page's binding
            // context.
            BindingContext = viewModel = Shiny.ShinyHost.Resolve<MainPageViewModel>();
            BluetoothService.ModeInfoLoadComplete += BluetoothService_ModeInfoLoadComplete;
            BluetoothService.PeripheralConnectionStateHasChanged += BluetoothService_PeripheralConnectionStateHasChanged;
            AnimationService.RegisterAnimation += AnimationService_RegisterAnimation;
        }

        /// <summary>
        /// Maps each Bluetooth connection state to UI feedback. Disconnected and Disconnecting only
        /// schedule a delayed check. Connecting shows the disconnected info box, and Connected
        /// hides the info box and enables the mode button.
        /// </summary>
        private void BluetoothService_PeripheralConnectionStateHasChanged(object sender, ConnectionState connectionState)
        {
            switch (connectionState)
            {
                case ConnectionState.Disconnected:
                    WaitForConnected();
                    break;
                case ConnectionState.Connecting:
                    AnimationInfoBoxBluetoothDisConnected();
                    break;
                case ConnectionState.Connected:
                    AnimationInfoBoxBluetoothConnected();
                    Tacho.EnableModeButton();
                    break;
                case ConnectionState.Disconnecting:
                    WaitForConnected();
                    break;
            }
        }

        private void BluetoothService_ModeInfoLoadComplete(object sender, List<ModeInfoModel> e)
        {
            // The sender must be a BluetoothService. Nothing happens unless its FullConnect flag
            // is true.
            if ((sender as BluetoothService).FullConnect == false) return;

            // The start animation touches views, so it is marshalled to the main thread. It runs
            // with permission requests enabled.
            Device.BeginInvokeOnMainThread(async () => await AnimateNormalStart(true));
        }

        /// <summary>
        /// Fire-and-forget check. It waits three seconds so that a connection which recovers
        /// quickly never shows the info box. After the wait it shows the box only if there is no
        /// current device, or the device is still disconnecting or disconnected.
        /// </summary>
        private async void WaitForConnected()
        {
            await Task.Delay(3000);

            if (BluetoothService.CurrentDevice is null ||
                BluetoothService.CurrentDevice.Status == ConnectionState.Disconnecting ||
                BluetoothService.CurrentDevice.Status == ConnectionState.Disconnected)
            {
                AnimationInfoBoxBluetoothDisConnected();
            }
        }

        #endregion

        #region Overridable Methods

        /// <summary>
        /// When leaving the app and switching back.
        /// </summary>
        protected override async void OnAppearing()
        {
            // With no panel selected, the tacho buttons go back to their initial state.
            if (CurrentTemplate is null)
                Tacho.ResetButtonState();

            // The mode button is enabled only when a current device exists, its status is
            // Connected, and the top message view is hidden. Every other combination disables it.
            if (BluetoothService.CurrentDevice is not null)
                if (BluetoothService.CurrentDevice.Status is ConnectionState.Connected && topMessageView.IsVisible == false)
                    Tacho.EnableModeButton();
                else
                    Tacho.DisableModeButton();
            else
                Tacho.DisableModeButton();


            // A null or empty stored device UUID is treated as a first start, which shows the
            // warning and video. Any stored UUID goes straight to the normal start with a GPS
            // permission request.
            if (string.IsNullOrEmpty(BluetoothService.GetCurrentDeviceUuid())) AnimateFirstStart();

            else await AnimateNormalStart(true);
        }

        #endregion

        #region Methodes

        /// <summary>
        /// Runs only while the video, tacho and menu button are all hidden, so later OnAppearing
        /// calls cannot show the warning dialog again. The dialog grid slides to the origin in 1000
        /// ms, or in 200 ms on iOS.
        /// </summary>
        private async void AnimateFirstStart()
        {
            if (BackgroudVideo.IsVisible == false && Tacho.IsVisible == false && MenueButton.IsVisible == false)
            {
                BackgroudVideo.IsVisible = true;
                warningDialogBox.AcceptWarning += WarningDialogBox_AcceptWarning;
                warningDialogGrid.IsVisible = true;
                uint speed = 1000;
                if (Device.RuntimePlatform == "iOS")
                    speed = 200;
                await warningDialogGrid.TranslateTo(0, 0, speed);
            }
        }

        /// <summary>
        /// Jumps the video to its end, but only in the state left after the video finished and
        /// before the normal start, when the video and menu button are visible and the tacho is
        /// not. Duration must have a value here.
        /// </summary>
        public void SetVideoPos()
        {
            if (BackgroudVideo.IsVisible == true && Tacho.IsVisible == false && MenueButton.IsVisible == true)
                BackgroudVideo.Position = BackgroudVideo.Duration.Value;
        }

        /// <summary>
        /// Guarded so it runs only while the tacho is hidden and the Bluetooth device list is not
        /// shown. Repeated triggers from OnAppearing, mode-info loading and the animation service
        /// therefore start the sequence only once until the tacho is hidden again.
        /// </summary>
        private async Task AnimateNormalStart(bool requestPermission)
        {
            var vm = bluetoothDeviceList.BindingContext as BluetoothDeviceListViewModel;

            if (Tacho.IsVisible == false && vm.BluetoothDeviceListVisible == false)
            {
                MenueButton.IsVisible = true;
                Tacho.IsVisible = true;
                BackgroudImage.IsVisible = true;
                // Task.WhenAny resumes as soon as the first fade finishes, so the remaining fades
                // keep running after the next lines execute.
                await Task.WhenAny(new Task[] {
                BackgroudImage.FadeTo(1, defaultSpeed, defaultEasing),
                MenueButton.FadeTo(1, defaultSpeed, defaultEasing),
                Tacho.FadeTo(1,defaultSpeed, defaultEasing),
                MainPageButtonsBottom.FadeTo(0, defaultSpeed, defaultEasing),
                });
                // Opacity is set directly because WhenAny does not wait for this fade to reach 1.
                BackgroudImage.Opacity = 1;
                BackgroudVideo.IsVisible = false;
                MainPageButtonsBottom.IsVisible = false;
                if (requestPermission == true)
                {
                    PermissionService.RequestGPSAccess(access =>
                    {
                        if (access == AccessState.Available)
                        {
                            // An Undecided trip mode starts the listener with TripMode.Off. Any
                            // stored mode is started as it is.
                            if (GpsService.GetTripMode() == TripMode.Undecided)
                                GpsService.StartGpsListener(TripMode.Off);

                            else
                                GpsService.StartGpsListener(GpsService.GetTripMode());
                        }
                        else
                        {
                            // Captured flag shared across status notifications. It records that a
                            // Disabled state was seen, so that a later Denied on Android triggers
                            // exactly one repeated access request.
                            var FirstDisabled = false;

                            // When the first request is not answered with Available, realtime
                            // access-status changes are watched until GPS becomes usable.
                            AccessStatusDisposable = PermissionService.GpsManager
                            .WhenAccessStatusChanged(GpsRequest.Realtime(true))
                            .Subscribe(async action =>
                            {
                                switch (action)
                                {
                                    case AccessState.Disabled:
                                        FirstDisabled = true;
                                        break;

                                    // Restricted access is handled like Available for starting the
                                    // listener, but the subscription stays active.
                                    case AccessState.Restricted:
                                        if (GpsService.GetTripMode() == TripMode.Undecided)
                                            GpsService.StartGpsListener(TripMode.Off);

                                        else
                                            GpsService.StartGpsListener(GpsService.GetTripMode());
                                        break;

                                    // This only happens on Android after a Disabled notification.
                                    // The flag is cleared before the request, so further Denied
                                    // states do not request again. If that request still fails,
                                    // the subscription is disposed and watching stops.
                                    case AccessState.Denied:
                                        if (Device.RuntimePlatform == Device.Android && FirstDisabled)
                                        {
                                            FirstDisabled = false;
                                            PermissionService.RequestGPSAccess((access) =>
                                            {
                                                if (access != AccessState.Available)
                                                    AccessStatusDisposable.Dispose();
                                            }, GpsRequest.Realtime(false), false, false, false);
                                        }
                                        break;

                                    // When a trip mode is already decided, the running listener is
                                    // restarted. Its mode is first forced to Off, it is stopped,
                                    // and then it starts again with the stored mode.
                                    case AccessState.Available:
                                        if (GpsService.GetTripMode() == TripMode.Undecided)
                                            GpsService.StartGpsListener(TripMode.Off);

                                        else
                                        {
                                            GpsService.GpsListener.TripMode = TripMode.Off;
                                            await GpsService.StopGpsListener(true);
                                            GpsService.StartGpsListener(GpsService.GetTripMode());
                                        }
                                        // Disposing here means only the first Available
                                        // notification is acted on.
                                        AccessStatusDisposable.Dispose();
                                        break;
                                }
                            });
                        }
                    }, GpsRequest.Realtime(false), true, false, false);
                }
            }
        }

        /// <summary>
        /// Handles acceptance of the warning dialog. In demo mode it skips the video and goes
        /// straight to the normal start. Otherwise it plays the background video. In both branches
        /// the handler unsubscribes itself, so a second acceptance is ignored.
        /// </summary>
        private async void WarningDialogBox_AcceptWarning(object sender, EventArgs e)
        {
            if (AppSettingsService.DemoMode)
            {
                warningDialogBox.IsVisible = false;
                warningDialogBox.AcceptWarning -= WarningDialogBox_AcceptWarning;
                await AnimateNormalStart(true);
            }
            else
            {
                // The MediaEnded handler uses SoundManager. This assignment happens only in the
                // non-demo branch, which is also the only branch that subscribes that handler.
                SoundManager = DependencyService.Get<ISoundManager>(DependencyFetchTarget.GlobalInstance);

                // When the device reports muted, the video plays silently.
                if (SoundManager.IsDeviceMuted(true))
                    BackgroudVideo.Volume = 0;

                warningDialogBox.IsVisible = false;
                warningDialogBox.AcceptWarning -= WarningDialogBox_AcceptWarning;

                BackgroudVideo.Play();
                // The handler is attached after Play is called, and it detaches itself when it
                // runs.
                BackgroudVideo.MediaEnded += BackgroudVideo_MediaEnded;
            }

        }

        /// <summary>
        /// After the video ends, the silent-mode override is cleared and the menu button and bottom
        /// buttons fade in over 1000 ms. The tacho is not shown here. It appears later through the
        /// normal start, triggered by mode-info loading or the AnimateBTConnected animation.
        /// </summary>
        private async void BackgroudVideo_MediaEnded(object sender, EventArgs e)
        {
            SoundManager.OverrideSiledMode = false;

            BackgroudVideo.MediaEnded -= BackgroudVideo_MediaEnded;
            MenueButton.IsVisible = true;
            MainPageButtonsBottom.IsVisible = true;
            VideoPlayFinisch = true;
            await Task.WhenAny(new Task[] {
            MainPageButtonsBottom.FadeTo(1,1000,defaultEasing),
            MenueButton.FadeTo(1,1000,defaultEasing) });
        }

        /// <summary>
        /// Opens the side menu through the same dispatcher that the animation service uses.
        /// </summary>
        private async void OpenSwipe(object sender, EventArgs e) =>
            await AnimationController(new AnimationController() { ElementName = Const.ElementAnimationNamen.AnimateMenueClicked, Mode = Model.Mode.Start });

        /// <summary>
        /// Closes the menu first. A StackLayout sender is a tapped menu entry, so navigation
        /// follows. Any other sender only closes the menu.
        /// </summary>
        private async void CloseSwipe(object sender, EventArgs e)
        {
            await AnimationController(new AnimationController() { ElementName = Const.ElementAnimationNamen.AnimateMenueClicked, Mode = Model.Mode.Stop });
            if (sender is StackLayout stackLayout)
                NavigateFromMenue(stackLayout);
        }

        /// <summary>
        /// The entry's Id selects the action. Id 1 toggles the Bluetooth device list, ids 2 to 6
        /// open a web page with the matching URL, and id 7 opens the admin settings. Ids 1 and 7
        /// return early. Every other id ends in a WebShopPage push with the URL as it stands.
        /// </summary>
        private async void NavigateFromMenue(StackLayout stackLayout)
        {
            var item = stackLayout.BindingContext as ViewModels.Menu;
            var url = "";

            switch (item.Id)
            {
                case 1:
                    // When Bluetooth is not supported, the list entry does nothing.
                    if (BluetoothService.BleManager.Status is AccessState.NotSupported)
                        return;

                    var bluetoothDeviceL = bluetoothDeviceList.BindingContext as BluetoothDeviceListViewModel;
                    bluetoothDeviceL.BluetoothDeviceListVisible = !bluetoothDeviceL.BluetoothDeviceListVisible;

                    // Showing the list hides the tacho, slides out any visible panel, and starts a
                    // device search. Hiding the list shows the tacho again.
                    if (bluetoothDeviceL.BluetoothDeviceListVisible == true)
                    {
                        Tacho.IsVisible = false;

                        if (CurrentTemplate is not null)
                        {
                            if (CurrentTemplate.IsVisible == true)
                            {
                                // The panel slides 360 to the right and is hidden, then parked at
                                // -360 so the next slide-in comes from the left. The tacho buttons
                                // are reset because no panel is open anymore.
                                await CurrentTemplate.TranslateTo(360, 0, 250, Easing.SinOut);
                                CurrentTemplate.IsVisible = false;
                                CurrentTemplate.TranslationX = -360;
                                Tacho.ResetButtonState();
                            }
                        }

                        bluetoothDeviceL.SearchCommand.Execute(true);
                    }
                    else
                        Tacho.IsVisible = true;

                    // Returning here keeps the device-list entry from falling through to the web
                    // page push.
                    return;
                case 2:
                    url = Const.Urls.GetShopUrl();
                    break;
                case 3:
                    url = Const.Urls.GetTechnicalSupportUrl();
                    break;
                case 4:
                    url = Const.Urls.GetInstallationSupportUrl();
                    break;
                case 5:
                    url = Const.Urls.GetCustomerCenterUrl();
                    break;
                case 6:
                    url = Const.Urls.GetAboutUsUrl();
                    break;
                case 7:
                    await Application.Current.MainPage.Navigation.PushAsync(new AdminSettings());
                    return;
            }
            await Application.Current.MainPage.Navigation.PushAsync(new WebShopPage(url));
        }

        /// <summary>
        /// The returned task is not awaited, so the service's event call returns before any
        /// animation finishes.
        /// </summary>
        private void AnimationService_RegisterAnimation(object sender, AnimationController controller) => AnimationController(controller);

        /// <summary>
        /// Dispatches on the element name. Names not listed here are ignored.
        /// </summary>
        private async Task AnimationController(AnimationController controller)
        {
            switch (controller.ElementName)
            {
                // Configures a looping scale pulse on the Bluetooth icon, scaling to 0.5 over 1000
                // ms with BounceIn. The same controller is then handed back to the animation
                // service to run, and this method returns without animating anything itself.
                case Const.ElementAnimationNamen.ClickConnectBT:
                    controller.LoopMode = true;
                    controller.Element = bluetoothDeviceList.BluetoothIconProp;
                    controller.AnimationMode = AnimationMode.ScaleTo;
                    controller.Lenght = 1000;
                    controller.Value = .5;
                    controller.Easing = Easing.BounceIn;
                    AnimationService.RegisterForAnimation(controller);
                    return;

                case Const.ElementAnimationNamen.AnimateBTConnected:
                    // Starts the normal sequence, requesting GPS access only if the controller
                    // asks for it.
                    await AnimateNormalStart(controller.RequestAccess);
                    break;

                case Const.ElementAnimationNamen.AnimateMenueClicked:
                    await AnimationOpenCloseMenue(controller.Mode);
                    break;
            }
        }

        /// <summary>
        /// Start pushes the page content 220 to the right, shrinks it to 0.9 height and slides the
        /// menu grid to 0, over 300 ms. The content is disabled so it cannot be tapped while the
        /// menu is open. The first WhenAny is not awaited, so the bottom-button fade runs alongside
        /// it.
        /// </summary>
        private async Task AnimationOpenCloseMenue(Model.Mode mode)
        {
            if (mode == Model.Mode.Start)
            {
                mainPagePancake.CornerRadius = 20;
                GridShadow.TranslationX = 190;
                menueGrid.IsVisible = true;
                GridShadow.IsVisible = true;
                swipeContent.IsEnabled = false;
                MenueButton.IsVisible = false;
                Task.WhenAny(new Task[] {
                swipeContent.ScaleYTo(0.9, menueSpeed, Easing.SinOut),
                swipeContent.TranslateTo(220, swipeContent.TranslationY,menueSpeed, Easing.SinOut),
                menueGrid.TranslateTo(0, swipeContent.TranslationY, menueSpeed, Easing.SinOut)
                });
                // A visible background image means the normal start already hid the bottom
                // buttons, so there is nothing left to fade.
                if (BackgroudImage.IsVisible)
                    return;

                await Task.WhenAny(new Task[] {
                MainPageButtonsBottom.FadeTo(0,menueSpeed,defaultEasing),
                });

                MainPageButtonsBottom.IsVisible = false;
            }
            else
            {
                // Stop fades the menu button back in while the menu grid returns to -60 and the
                // content to position 0 and full height. After the first animation finishes, the
                // corner radius, shadow and content state are reset, and the shadow is parked at
                // -145 for the next opening.
                MenueButton.Opacity = 0;
                MenueButton.IsVisible = true;
                await Task.WhenAny(new Task[] {
                menueGrid.TranslateTo(-60,swipeContent.TranslationY,300, Easing.SinIn),
                swipeContent.TranslateTo(0,swipeContent.TranslationY,300, Easing.SinIn),
                swipeContent.ScaleYTo(1,300, Easing.SinIn),
                MenueButton.FadeTo(1,300,Easing.SinIn)
                });

                mainPagePancake.CornerRadius = 0;
                menueGrid.IsVisible = false;
                GridShadow.IsVisible = false;
                GridShadow.TranslationX = -145;
                swipeContent.IsEnabled = true;
                // Bottom buttons come back only in the first-start state, before the background
                // image is shown.
                if (BackgroudImage.IsVisible)
                    return;

                MainPageButtonsBottom.IsVisible = true;
                await Task.WhenAny(new Task[] {
                MainPageButtonsBottom.FadeTo(1,menueSpeed,defaultEasing),
                });
            }
        }

        private void AnimationInfoBoxBluetoothConnected()
        {
            // Marshalled to the main thread because connection events may arrive from elsewhere.
            // The info box slides out to the right and is parked at -360.
            Device.BeginInvokeOnMainThread(async () =>
            {
                await infoBox.TranslateTo(360, 0, 250, Easing.SinOut);
                infoBox.IsVisible = false;
                infoBox.TranslationX = -360;
            });
        }

        /// <summary>
        /// Clears any visible panel before sliding the info box in from its parked position, then
        /// resets the tacho buttons.
        /// </summary>
        private void AnimationInfoBoxBluetoothDisConnected()
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                if (CurrentTemplate is not null)
                {
                    if (CurrentTemplate.IsVisible == true)
                    {
                        await CurrentTemplate.TranslateTo(360, 0, 250, Easing.SinOut);
                        CurrentTemplate.IsVisible = false;
                        CurrentTemplate.TranslationX = -360;
                    }
                }

                infoBox.IsVisible = true;
                await infoBox.TranslateTo(0, 0, 250, Easing.SinIn);
                Tacho.ResetButtonState();
            });
        }

        /// <summary>
        /// With the mode grid locked, pressing MODE first tries to connect. On success the mode
        /// button is enabled and handling continues. On failure the info box is shown and nothing
        /// else happens. For any press, the info box and any visible panel slide out before the new
        /// panel is picked.
        /// </summary>
        private async void Tacho_MenuClickedON(object sender, TachoButtons e)
        {
            if (((TachoGrid)sender).LockClickModeGrid && e is TachoButtons.MODE)
                if (BluetoothService.CheckIfConnectAndConnect())
                    Tacho.EnableModeButton();
                else
                {
                    AnimationInfoBoxBluetoothDisConnected();
                    return;
                }

            if (infoBox.IsVisible == true)
            {
                await infoBox.TranslateTo(360, 0, 250, Easing.SinOut);
                infoBox.IsVisible = false;
                infoBox.TranslationX = -360;
            }

            if (CurrentTemplate is not null)
            {
                if (CurrentTemplate.IsVisible == true)
                {
                    await CurrentTemplate.TranslateTo(360, 0, 250, Easing.SinOut);
                    CurrentTemplate.IsVisible = false;
                    CurrentTemplate.TranslationX = -360;
                }
            }

            switch (e)
            {
                case TachoButtons.MODE:
                    // Choosing MODE also starts a connection attempt, whose result is not used
                    // here.
                    CurrentTemplate = mode;
                    BluetoothService.CheckIfConnectAndConnect();

                    break;

                case TachoButtons.SETTINGS:
                    CurrentTemplate = settings;
                    ((SettingsViewModel)settings.BindingContext).LoadSettings();
                    break;

                // The trip panel loads its settings and refreshes before it becomes current, and
                // then starts watching data.
                case TachoButtons.TRIP:
                    ((TripViewModel)trip.BindingContext).LoadSettings();
                    trip.RefreshUI();
                    CurrentTemplate = trip;
                    ((TripViewModel)trip.BindingContext).StartWatchData();
                    break;

                // INFO clears the current panel and opens a separate page, so nothing slides in
                // below.
                case TachoButtons.INFO:
                    CurrentTemplate = null;
                    await Application.Current.MainPage.Navigation.PushAsync(new InfoPage());
                    break;
            }

            // Picking any panel other than trip stops the trip data watch. Picking trip keeps the
            // watch that was just started.
            if (CurrentTemplate is not null && CurrentTemplate != trip)
                ((TripViewModel)trip.BindingContext).StopWatchData();

            if (CurrentTemplate is not null)
                if (CurrentTemplate.IsVisible == false)
                {
                    // The mode panel is never shown without a connected device. The info box is
                    // shown instead.
                    if (CurrentTemplate == mode)
                    {
                        if (BluetoothService.CurrentDevice == null || !BluetoothService.CurrentDevice.IsConnected())
                        {
                            AnimationInfoBoxBluetoothDisConnected();
                            return;
                        }
                    }
                    CurrentTemplate.IsVisible = true;

                    // Roughly 80% of the page height minus the tacho and logo. For example, a page
                    // of 1000 with a 300 tacho and a 100 logo gives 800 - 400 = 400, which is
                    // above 300, so a panel requesting at least 200 gets 250. A page of 800 gives
                    // 240, so the request is left unchanged. Any request below 200 becomes 220
                    // regardless.
                    var available = Height * .8 - Tacho.Height - Logo.Height;

                    if (CurrentTemplate.HeightRequest < 200)
                        CurrentTemplate.HeightRequest = 220;
                    else if (available > 300)
                        CurrentTemplate.HeightRequest = 250;

                    // The panel slides in from -360 while the tacho moves up by
                    // TachoTranslatePosition.
                    await Task.WhenAny(new Task[] {
                    CurrentTemplate.TranslateTo(0,0, 250, Easing.SinIn),
                    Tacho.TranslateTo(0,-TachoTranslatePosition, 250, Easing.SinIn)
                    });

                    // Settings are loaded again on the view itself after the slide-in, in addition
                    // to the view-model load done above.
                    if (CurrentTemplate == settings)
                    {
                        settings.LoadSettings();
                    }

                    if (CurrentTemplate == mode)
                    {
                        // Mode settings load only if the device is still connected after the
                        // animation.
                        if (BluetoothService.CurrentDevice != null && BluetoothService.CurrentDevice.IsConnected())
                        {
                            mode.LoadSettings();
                        }
                    }
                }

        }

        /// <summary>
        /// Closes the panel matching the released button. INFO leaves CurrentTemplate unchanged, so
        /// whatever panel was current is closed if it is visible.
        /// </summary>
        private async void Tacho_MenuClickedOFF(object sender, TachoButtons e)
        {
            switch (e)
            {
                case TachoButtons.MODE:
                    CurrentTemplate = mode;
                    break;

                case TachoButtons.SETTINGS:
                    CurrentTemplate = settings;
                    break;

                case TachoButtons.TRIP:
                    CurrentTemplate = trip;
                    break;

                case TachoButtons.INFO:
                    break;
            }

            // Closing the trip panel stops its data watch.
            if (CurrentTemplate is not null && CurrentTemplate == trip)
                ((TripViewModel)trip.BindingContext).StopWatchData();

            if (CurrentTemplate is not null)
                if (CurrentTemplate.IsVisible == true)
                {
                    // The panel slides out to the right while the tacho returns to 0. The panel is
                    // then hidden and parked at -360.
                    await Task.WhenAny(new Task[] {
                    CurrentTemplate.TranslateTo(360,0, 250, Easing.SinOut),
                    Tacho.TranslateTo(0,0 , 250, Easing.SinIn)
                    });
                    CurrentTemplate.IsVisible = false;
                    CurrentTemplate.TranslationX = -360;
                }
        }

        #endregion
    }
}
