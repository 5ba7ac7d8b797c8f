/*
 * Registers services with the dependency container at startup: Shiny's Bluetooth client, GPS,
 * notification and motion-activity features, then the app's services and view models, each app
 * type as one shared instance.
 */
using Microsoft.Extensions.DependencyInjection;
using Shiny;
using CallaVik.Delegate;
using CallaVik.Services;
using CallaVik.Templates;
using CallaVik.ViewModels;
using ZalteVo.Services;

namespace CallaVik
{
    /// <summary>
    /// Startup type for Shiny; registers the Shiny services and the app's own, all as singletons.
    /// </summary>
    public class ShinyDepStartup : ShinyStartup
    {
        public override void ConfigureServices(IServiceCollection services)
        {
            // BleDelegate is the type Shiny receives for Bluetooth client callbacks.
            services.UseBleClient<BleDelegate>();
            services.AddSingleton<GpsListener>();
            // The factory resolves the concrete GpsListener, so requests for IGpsListener and
            // GpsListener share one instance instead of creating two.
            services.AddSingleton<IGpsListener>(s => s.GetRequiredService<GpsListener>());
            services.UseGps<GpsListener>();
            services.UseNotifications();
            services.UseMotionActivity();

            services.AddSingleton<IBluetoothService, BluetoothService>();
            services.AddSingleton<IPermissionService, PermissionService>();
            services.AddSingleton<IGpsService, GpsService>();
            services.AddSingleton<IAnimationService, AnimationService>();
            services.AddSingleton<ITripHelper, TripHelper>();
            services.AddSingleton<ITripTrackerDelegate, TripTracker>();

            // Every resolution of a view model returns the same instance, so its state lasts as
            // long as the container.
            services.AddSingleton<MainPageViewModel>();
            services.AddSingleton<InfoPageViewModel>();
            services.AddSingleton<TachoViewModel>();
            services.AddSingleton<ModeViewModel>();
            services.AddSingleton<SettingsViewModel>();
            services.AddSingleton<TripViewModel>();
            services.AddSingleton<BluetoothDeviceListViewModel>();
        }
    }
}
