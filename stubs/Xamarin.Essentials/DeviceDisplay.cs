// Stand-in for Xamarin.Essentials DeviceDisplay: the screen of a typical phone.
namespace Xamarin.Essentials
{
    public static class DeviceDisplay
    {
        public static bool KeepScreenOn { get; set; }
    }
}
