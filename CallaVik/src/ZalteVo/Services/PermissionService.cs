/*
 * Wraps the platform permission prompts for notifications, motion, GPS and Bluetooth using Shiny
 * managers and, on iOS, a DependencyService helper. Each request asks the platform, then shows
 * localized alerts on the main thread for denied or disabled states (mostly only when the caller
 * marks the permission as required). Finally it passes the resulting AccessState to a callback.
 * The void-returning methods are async void, so callers get results only through accessAction. The
 * GPS flow can chain into the motion request and updates AppSettingsService state.
 */
using CallaVik.Interfaces;
using ZalteVo.RESX;
using Shiny;
using Shiny.BluetoothLE;
using Shiny.Locations;
using Shiny.Notifications;
using System;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace ZalteVo.Services
{
    public class PermissionService : IPermissionService
    {
        public IBleManager BleManager { get; }
        public IGpsManager GpsManager { get; }
        public INotificationManager NotificationManager { get; }
        /// <summary>
        /// Last status produced by RequestGPSAccess, stored after its callback has run.
        /// </summary>
        public AccessState CurrentGPSState { get; private set; }
        /// <summary>
        /// Guards RequestGPSAccess so only one request runs at a time.
        /// </summary>
        public bool GpsRequestRun { get; private set; }

        public PermissionService(IBleManager bleManager, IGpsManager gpsManager, INotificationManager notificationManager)
        {
            BleManager = bleManager;
            GpsManager = gpsManager;
            NotificationManager = notificationManager;
        }

        #region IPermissionService members

        public async void RequestNotificationAccess(Action<AccessState> accessAction, bool required = false)
        {
            AccessState access = await NotificationManager.RequestAccess();
            // Denied always triggers the settings prompt; Disabled does so only when required.
            if (access == AccessState.Denied || (access == AccessState.Disabled && required) )
            {
                // The alert is queued on the main thread and not awaited, so the callback below
                // runs before the user answers.
                Device.BeginInvokeOnMainThread(async () =>
                {
                    if (await Application.Current.MainPage?.DisplayAlert(AppResources.PerNotifyDeniedTitle, AppResources.PerNotifyDeniedText, AppResources.OpenAppSettings, AppResources.TCancel))
                    {
                        AppInfo.ShowSettingsUI();
                    }
                });
            }
            if (accessAction != null)
            {
                accessAction(access);
            }
        }

        public async Task<AccessState> RequestMotionAccess(bool required = false)
        {
            AccessState asAccess = AccessState.Unknown;
            if (Device.RuntimePlatform == "iOS")
            {
                // iOS asks the helper with false, independent of required; required only controls
                // the alerts below.
                asAccess = await DependencyService.Get<CallaVik.Interfaces.IPermissionRequestHelper>().RequestMotionAccess(false);
            }
            else
            {
                asAccess = await Shiny.ShinyHost.Resolve<IMotionActivityManager>().RequestAccess();
            }
            if (asAccess == AccessState.Denied && required )
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    if (await Application.Current.MainPage?.DisplayAlert(AppResources.PerMotionDeniedTitle, AppResources.PerMotionDeniedText, AppResources.OpenAppSettings, AppResources.TCancel))
                    {
                        AppInfo.ShowSettingsUI();
                    }
                });
            }
            // Disabled gets a plain information alert with no settings link.
            if (asAccess == AccessState.Disabled && required)
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await Application.Current.MainPage.DisplayAlert(AppResources.PerMotionDisabledTitle, AppResources.PerMotionDisabledText, "Ok");
                });
            }
            return asAccess;
        }

        public async void RequestGPSAccess(Action<AccessState> accessAction = null, GpsRequest gpsRequest = null, bool required = false, bool withMotion = false, bool requestAlwaysAuthorization = false)
        {
            if (GpsRequestRun)
            {
                // A call made while another is in progress returns silently, and its callback is
                // never invoked.
                return;
            }
            GpsRequestRun = true;
            
            if(gpsRequest == null)
            {
                // Without a caller-supplied request, a realtime request built by
                // GpsRequest.Realtime(true) is used. Its UseBackground flag feeds the
                // Android-version alert below.
                gpsRequest = GpsRequest.Realtime(true);
            }
            AccessState access = AccessState.Unknown;

            if (Device.RuntimePlatform == "iOS")
            {
                // The iOS helper answers synchronously, so no await is needed.
                access = DependencyService.Get<CallaVik.Interfaces.IPermissionRequestHelper>().RequestGPSAccess(requestAlwaysAuthorization);
            }
            else
            {
                // The version is compared as an exact string, so only a value of exactly "11"
                // matches the checks below.
                string AndroidVersion = DeviceInfo.VersionString;
                AccessState CurrentAccess = GpsManager.GetCurrentStatus(gpsRequest);
                if(CurrentAccess != AccessState.Available)
                {
                    // The information alert is awaited, so the system prompt appears only after
                    // the user closes it.
                    await Application.Current.MainPage?.DisplayAlert(AppResources.InfoGPSTitle, AppResources.InfoGPSMessage, "OK");
                }
                if(CurrentAccess != AccessState.Available && gpsRequest.UseBackground && AndroidVersion == "11")
                {
                    await Application.Current.MainPage?.DisplayAlert(AppResources.PerGPSDeniedAlwaysTitle, AppResources.PerGPSDeniedAlwaysText, "OK");
                }

                access = await GpsManager.RequestAccess(gpsRequest);
            }

            // On iOS, Unknown after asking for always authorization triggers the settings prompt
            // only if LastGPSAccessUnknown was already set by an earlier call. On Android (not
            // "11") a Restricted result triggers it every time. Either way the flag is then
            // persisted.
            if ((access == AccessState.Unknown && requestAlwaysAuthorization && Device.RuntimePlatform == "iOS") ||
                (access == AccessState.Restricted && requestAlwaysAuthorization && Device.RuntimePlatform == "Android" && DeviceInfo.VersionString != "11"))
            {
                if(AppSettingsService.LastGPSAccessUnknown || Device.RuntimePlatform == "Android") 
                {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    if (await Application.Current.MainPage?.DisplayAlert(AppResources.PerGPSDeniedAlwaysTitle, AppResources.PerGPSDeniedAlwaysText, AppResources.OpenAppSettings, AppResources.TCancel))
                    {
                        AppInfo.ShowSettingsUI();
                    }
                });
                }
                AppSettingsService.LastGPSAccessUnknown = true;
                AppSettingsService.SaveSettings();
            }

            else if (access == AccessState.Restricted && !requestAlwaysAuthorization && Device.RuntimePlatform == "Android")
            {
                // On Android, a Restricted result is reported to the caller as Available when
                // always authorization was not requested.
                access = AccessState.Available;
            }
            else if (access == AccessState.Restricted && requestAlwaysAuthorization && Device.RuntimePlatform == "Android" && DeviceInfo.VersionString == "11")
            {
                // The same mapping applies on Android "11", even when always authorization was
                // requested.
                access = AccessState.Available;
            }

            if (access == AccessState.Denied && required)
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    if (await Application.Current.MainPage?.DisplayAlert(AppResources.PerGPSDeniedTitle, AppResources.PerGPSDeniedText, AppResources.OpenAppSettings, AppResources.TCancel))
                    {
                        AppInfo.ShowSettingsUI();
                    }
                });
            }
            if (access == AccessState.Disabled && required)
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await Application.Current.MainPage.DisplayAlert(AppResources.PerGPSDisabledTitle, AppResources.PerGPSDisabledText, "Ok");
                });
            }

            if( access == AccessState.Available && AppSettingsService.UseMotionSensor && withMotion)
            {
                // When GPS is Available and motion is enabled in settings, the reported status
                // becomes the motion result; for example, Available GPS with Denied motion reports
                // Denied.
                access =  await RequestMotionAccess(true);
            }

            if (accessAction != null)
            {
                // The callback runs before CurrentGPSState and the run flag are updated.
                accessAction(access);
            }
            CurrentGPSState = access;
            GpsRequestRun = false;
        }

        public async void RequestBluetoothAccess(Action<AccessState> accessAction, bool required = false)
        {
            // On Android an information alert is awaited first whenever the adapter status is not
            // Available.
            if(Device.RuntimePlatform == "Android" && BleManager.Status != AccessState.Available)
            {
                await Application.Current.MainPage?.DisplayAlert(AppResources.InfoGPSBluetoothTitle, AppResources.InfoGPSBluetoothMessage, "OK");
            }
            // The handler runs for each status the observable emits, so the callback may run more
            // than once.
            BleManager.RequestAccess().Subscribe((access) => {
                if (access == AccessState.Denied && required)
                {
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        if (await Application.Current.MainPage?.DisplayAlert(AppResources.PerBluetoothDeniedTitle, AppResources.PerBluetoothDeniedText, AppResources.OpenAppSettings, AppResources.TCancel))
                        {
                            AppInfo.ShowSettingsUI();
                        }
                    });
                }
                if (access == AccessState.Disabled && required)
                {
                    // accessAction gets the status once the adapter has answered: still disabled,
                    // or the status after it was turned on.
                    BleManager.TrySetAdapterState(true).Subscribe((adapterState) => {
                        if(!adapterState)
                        {
                            // When the adapter could not be turned on, the callback still receives
                            // Disabled.
                            Device.BeginInvokeOnMainThread(async () =>
                            {
                                await Application.Current.MainPage.DisplayAlert(AppResources.PerBluetoothDisabledTitle, AppResources.PerBluetoothDisabledText, "Ok");
                            });
                            accessAction?.Invoke(access);
                            return;
                        }
                        access = BleManager.Status;
                        accessAction?.Invoke(access);
                    });
                    // Skips the generic callback below so a Disabled result is reported only from
                    // the adapter handler.
                    return;
                }
                if (accessAction != null)
                {
                    accessAction(access);
                }
            });
        }
        #endregion
    }
}
