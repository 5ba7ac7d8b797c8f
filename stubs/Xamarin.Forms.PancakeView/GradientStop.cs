// Stand-in for PancakeView's GradientStop and GradientStopCollection: the colours of a background gradient.
using System.Collections.Generic;

namespace Xamarin.Forms.PancakeView
{
    public class GradientStop : BindableObject
    {
        public static readonly BindableProperty OffsetProperty =
            BindableProperty.Create(nameof(Offset), typeof(float), typeof(GradientStop), 0f);

        public static readonly BindableProperty ColorProperty =
            BindableProperty.Create(nameof(Color), typeof(Color), typeof(GradientStop), Color.Default);

        public float Offset
        {
            get => (float)GetValue(OffsetProperty);
            set => SetValue(OffsetProperty, value);
        }

        public Color Color
        {
            get => (Color)GetValue(ColorProperty);
            set => SetValue(ColorProperty, value);
        }
    }

    public class GradientStopCollection : List<GradientStop>
    {
    }
}
