// Stand-in for Xamarin.Essentials DeviceDisplay and DisplayInfo: the screen of a typical phone.
namespace Xamarin.Essentials
{
    public static class DeviceDisplay
    {
        public static DisplayInfo MainDisplayInfo { get; } = new DisplayInfo(1080, 2400, 2.75);

        public static bool KeepScreenOn { get; set; }
    }

    public readonly struct DisplayInfo
    {
        public DisplayInfo(double width, double height, double density)
        {
            Width = width;
            Height = height;
            Density = density;
        }

        // Width and height in pixels; density in pixels per device-independent unit.
        public double Width { get; }

        public double Height { get; }

        public double Density { get; }
    }
}
