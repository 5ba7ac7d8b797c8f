/*
 * Draws a progress ring: a full ellipse in DefaultColor with a round-capped arc path in
 * ForegroundColor laid over it in one Grid. Each of the four bindable properties calls the static
 * Redraw when it changes, and so does any change to WidthRequest or HeightRequest. Redraw rebuilds
 * the brushes and the arc geometry from scratch each time. The chart is drawn in a square whose
 * side is the smaller of the two requested sizes, so nothing appears until both are set.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Shapes;

namespace CallaVik.Controls
{
    /// <summary>
    /// A ring in DefaultColor with an arc in ForegroundColor that starts at the top and covers
    /// CurrentValue / MaxValue of it clockwise.
    /// </summary>
    public class RoundChart : ContentView
    {
        /// <summary>
        /// Shared by ring and arc; the arc radius is inset by half of it so the stroke stays inside
        /// the square.
        /// </summary>
        private const double StrokeWidth = 10;

        public static readonly BindableProperty CurrentValueProperty
            = BindableProperty.Create(nameof(CurrentValue), typeof(double), typeof(RoundChart), 0d, propertyChanged: Redraw);

        public static readonly BindableProperty MaxValueProperty
            = BindableProperty.Create(nameof(MaxValue), typeof(double), typeof(RoundChart), 100d, propertyChanged: Redraw);

        public static readonly BindableProperty DefaultColorProperty
            = BindableProperty.Create(nameof(DefaultColor), typeof(Color), typeof(RoundChart), Color.Default, propertyChanged: Redraw);

        public static readonly BindableProperty ForegroundColorProperty
            = BindableProperty.Create(nameof(ForegroundColor), typeof(Color), typeof(RoundChart), Color.Default, propertyChanged: Redraw);

        private readonly Ellipse ring = new Ellipse { StrokeThickness = StrokeWidth };
        private readonly Path arc = new Path { StrokeThickness = StrokeWidth, StrokeLineCap = PenLineCap.Round };

        public double CurrentValue { get => (double)GetValue(CurrentValueProperty); set => SetValue(CurrentValueProperty, value); }
        public double MaxValue { get => (double)GetValue(MaxValueProperty); set => SetValue(MaxValueProperty, value); }
        public Color DefaultColor { get => (Color)GetValue(DefaultColorProperty); set => SetValue(DefaultColorProperty, value); }
        public Color ForegroundColor { get => (Color)GetValue(ForegroundColorProperty); set => SetValue(ForegroundColorProperty, value); }

        public RoundChart()
        {
            // Both children sit in the same Grid cell, and the later child, the arc, is drawn over
            // the ring.
            Content = new Grid { Children = { ring, arc } };
        }

        protected override void OnPropertyChanged(string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            // The size requests are inherited properties without a Redraw callback, so their
            // changes are caught here; the nulls are harmless because Redraw never reads the old
            // or new value.
            if (propertyName == WidthRequestProperty.PropertyName || propertyName == HeightRequestProperty.PropertyName)
                Redraw(this, null, null);
        }

        private static void Redraw(BindableObject bindable, object oldValue, object newValue)
        {
            var chart = (RoundChart)bindable;
            // Unset size requests are -1 in Xamarin.Forms, so until both are set the size stays at
            // or below StrokeWidth and Redraw returns early.
            var size = Math.Min(chart.WidthRequest, chart.HeightRequest);
            if (size <= StrokeWidth)
                return;

            chart.ring.Stroke = new SolidColorBrush(chart.DefaultColor);
            chart.ring.WidthRequest = chart.ring.HeightRequest = size;
            chart.arc.Stroke = new SolidColorBrush(chart.ForegroundColor);

            // Clamped to 0..0.9999, because an arc whose end equals its start point draws nothing;
            // a MaxValue of 0 or less gives an empty arc. Example: CurrentValue 30 and MaxValue
            // 100 give 0.3.
            var part = chart.MaxValue > 0 ? Math.Max(0, Math.Min(chart.CurrentValue / chart.MaxValue, 0.9999)) : 0;
            // Example with size 100: radius (100 - 10) / 2 = 45, center 50; part 0.3 gives angle
            // 1.885 rad and an end point of about (92.8, 63.9).
            var radius = (size - StrokeWidth) / 2;
            var center = size / 2;
            var angle = part * 2 * Math.PI;
            // The arc starts at the top of the circle, and angle 0 points there, which is why x
            // uses Sin and y uses minus Cos.
            var figure = new PathFigure { StartPoint = new Point(center, center - radius) };
            figure.Segments.Add(new ArcSegment
            {
                Point = new Point(center + radius * Math.Sin(angle), center - radius * Math.Cos(angle)),
                Size = new Size(radius, radius),
                IsLargeArc = part > 0.5,
                SweepDirection = SweepDirection.Clockwise
            });
            // A new geometry replaces the old one; nothing from an earlier draw is kept.
            chart.arc.Data = new PathGeometry { Figures = { figure } };
        }
    }
}
