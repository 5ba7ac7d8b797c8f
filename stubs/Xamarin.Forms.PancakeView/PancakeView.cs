// Stand-in for Xamarin.Forms.PancakeView: a ContentView with rounded corners, border, gradient and
// shadow. It only holds these values and draws nothing.
namespace Xamarin.Forms.PancakeView
{
    public class PancakeView : ContentView
    {
        public static readonly BindableProperty CornerRadiusProperty =
            BindableProperty.Create(nameof(CornerRadius), typeof(CornerRadius), typeof(PancakeView), default(CornerRadius));

        public static readonly BindableProperty BorderProperty =
            BindableProperty.Create(nameof(Border), typeof(Border), typeof(PancakeView), null);

        public static readonly BindableProperty BackgroundGradientStartPointProperty =
            BindableProperty.Create(nameof(BackgroundGradientStartPoint), typeof(Point), typeof(PancakeView), new Point(0, 0));

        public static readonly BindableProperty BackgroundGradientEndPointProperty =
            BindableProperty.Create(nameof(BackgroundGradientEndPoint), typeof(Point), typeof(PancakeView), new Point(1, 0));

        public static readonly BindableProperty BackgroundGradientStopsProperty =
            BindableProperty.Create(nameof(BackgroundGradientStops), typeof(GradientStopCollection), typeof(PancakeView), null);

        public static readonly BindableProperty ShadowProperty =
            BindableProperty.Create(nameof(Shadow), typeof(DropShadow), typeof(PancakeView), null);

        public CornerRadius CornerRadius
        {
            get => (CornerRadius)GetValue(CornerRadiusProperty);
            set => SetValue(CornerRadiusProperty, value);
        }

        public Border Border
        {
            get => (Border)GetValue(BorderProperty);
            set => SetValue(BorderProperty, value);
        }

        public Point BackgroundGradientStartPoint
        {
            get => (Point)GetValue(BackgroundGradientStartPointProperty);
            set => SetValue(BackgroundGradientStartPointProperty, value);
        }

        public Point BackgroundGradientEndPoint
        {
            get => (Point)GetValue(BackgroundGradientEndPointProperty);
            set => SetValue(BackgroundGradientEndPointProperty, value);
        }

        public GradientStopCollection BackgroundGradientStops
        {
            get => (GradientStopCollection)GetValue(BackgroundGradientStopsProperty);
            set => SetValue(BackgroundGradientStopsProperty, value);
        }

        public DropShadow Shadow
        {
            get => (DropShadow)GetValue(ShadowProperty);
            set => SetValue(ShadowProperty, value);
        }
    }
}
