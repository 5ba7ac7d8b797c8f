// Stand-in for Shiny's host: builds the app's services from a ShinyStartup, resolves them, and
// offers the registration helpers for the BLE client, GPS, notifications and motion activity.
using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Shiny.BluetoothLE;
using Shiny.Locations;
using Shiny.Notifications;

namespace Shiny
{
    public enum AccessState { Unknown, NotSupported, Disabled, Restricted, Denied, Available }

    public abstract class ShinyStartup
    {
        public abstract void ConfigureServices(IServiceCollection services);
    }

    public static class ShinyHost
    {
        public static IServiceProvider Services { get; private set; }

        public static void Init(ShinyStartup startup)
        {
            var services = new ServiceCollection();
            startup.ConfigureServices(services);
            Services = services.BuildServiceProvider();
        }

        // Null (default) when T is not registered.
        public static T Resolve<T>()
            => (T)(Services ?? throw new InvalidOperationException("ShinyHost.Init was not called."))
                .GetService(typeof(T));
    }

    // The managers take the service provider and look their delegates up only when they need them,
    // so a delegate may depend on services that depend on the managers.
    public static class ShinyServiceCollectionExtensions
    {
        public static IServiceCollection UseBleClient<TDelegate>(this IServiceCollection services)
            where TDelegate : class, IBleDelegate
        {
            services.TryAddSingleton<IBleManager>(sp => new BleManager(sp));
            services.TryAddSingleton<TDelegate>();
            services.AddSingleton<IBleDelegate>(sp => sp.GetRequiredService<TDelegate>());
            return services;
        }

        public static IServiceCollection UseGps<TDelegate>(this IServiceCollection services)
            where TDelegate : class, IGpsDelegate
        {
            services.TryAddSingleton<IGpsManager>(sp => new GpsManager(sp));
            services.TryAddSingleton<TDelegate>();
            services.AddSingleton<IGpsDelegate>(sp => sp.GetRequiredService<TDelegate>());
            return services;
        }

        public static IServiceCollection UseNotifications(this IServiceCollection services)
        {
            services.TryAddSingleton<INotificationManager, NotificationManager>();
            return services;
        }

        public static IServiceCollection UseMotionActivity(this IServiceCollection services)
        {
            services.TryAddSingleton<IMotionActivityManager, MotionActivityManager>();
            return services;
        }
    }
}
