// Stand-in for Xamarin.Essentials DeviceInfo: the phone reports Android 13.
namespace Xamarin.Essentials
{
    public static class DeviceInfo
    {
        public static string VersionString => "13";
    }
}
