/*
 * Draws a menu of four buttons, each made of a shape and a text element, and keeps at most one of
 * them active. A click on the active button raises MenuClickedOFF and shrinks and dims it. A click
 * on any other button raises MenuClickedON, switches the previous button off and scales, brightens
 * and fills the new one with OnColor. Changing OffColor repaints the inactive shapes. The mode
 * button can be locked, so its clicks still raise events but change no visuals and no active
 * state.
 */
using System;
using System.Threading.Tasks;
using CallaVik.Enums;
using Xamarin.Forms;
using Xamarin.Forms.Shapes;
using Xamarin.Forms.Xaml;

namespace CallaVik.Templates
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TachoGrid : ContentView
    {
        /// <summary>
        /// No change callback is registered, so setting this only stores the value.
        /// </summary>
        public static readonly BindableProperty ModeBtEnabledProperty =
            BindableProperty.Create(nameof(ModeBtEnabled), typeof(bool),
                typeof(TachoGrid), null, BindingMode.OneWay);

        public static readonly BindableProperty OnColorProperty = BindableProperty
            .Create(nameof(OnColor), typeof(Color), typeof(TachoGrid));

        public static readonly BindableProperty OffColorProperty = BindableProperty
            .Create(nameof(OffColor), typeof(Color), typeof(TachoGrid),
                null, propertyChanged: OffColorChanged);

        /// <summary>
        /// The shape of the active button, or null when none is active; ActivText always pairs with
        /// it.
        /// </summary>
        public Shape ActivButton;

        private VisualElement ActivText;

        /// <summary>
        /// The active look is opacity 1 and scale 1.06, and the normal look is opacity 0.5 and
        /// scale 1.
        /// </summary>
        private readonly double _buttonClickOpacity = 1;
        private readonly double _buttonNormalOpacity = 0.5;
        private readonly double _buttonClickScale = 1.06;
        private readonly double _buttonNormalScale = 1;

        /// <summary>
        /// Duration in milliseconds shared by every click animation.
        /// </summary>
        private readonly uint _buttonClickAniSpeed = 100;

        /// <summary>
        /// Repaints the three shapes that are not active with the new color, so the active one
        /// keeps OnColor. With no active button no shape matches, and none is repainted until its
        /// next click.
        /// </summary>
        private static void OffColorChanged(BindableObject bindable, object oldValue, object newValue)
        {
            if (bindable is TachoGrid grid)
            {
                if (grid.modePath == grid.ActivButton)
                {
                    grid.settingsPath.Fill = new SolidColorBrush((Color)newValue);
                    grid.infoPath.Fill = new SolidColorBrush((Color)newValue);
                    grid.tripPath.Fill = new SolidColorBrush((Color)newValue);
                }

                if (grid.settingsPath == grid.ActivButton)
                {
                    grid.modePath.Fill = new SolidColorBrush((Color)newValue);
                    grid.infoPath.Fill = new SolidColorBrush((Color)newValue);
                    grid.tripPath.Fill = new SolidColorBrush((Color)newValue);
                }

                if (grid.infoPath == grid.ActivButton)
                {
                    grid.settingsPath.Fill = new SolidColorBrush((Color)newValue);
                    grid.modePath.Fill = new SolidColorBrush((Color)newValue);
                    grid.tripPath.Fill = new SolidColorBrush((Color)newValue);
                }

                if (grid.tripPath == grid.ActivButton)
                {
                    grid.settingsPath.Fill = new SolidColorBrush((Color)newValue);
                    grid.modePath.Fill = new SolidColorBrush((Color)newValue);
                    grid.infoPath.Fill = new SolidColorBrush((Color)newValue);
                }
            }
        }

        #region Events

        public event EventHandler<TachoButtons> MenuClickedON;

        public event EventHandler<TachoButtons> MenuClickedOFF;

        #endregion

        public Color OnColor
        {
            get => (Color)GetValue(OnColorProperty);
            set => SetValue(OnColorProperty, value);
        }

        public Color OffColor
        {
            get => (Color)GetValue(OffColorProperty);
            set => SetValue(OffColorProperty, value);
        }

        public TachoGrid()
        {
            InitializeComponent();
        }

        public bool ModeBtEnabled
        {
            get => (bool)GetValue(ModeBtEnabledProperty);
            set => SetValue(ModeBtEnabledProperty, value);
        }

        public bool LockClickModeGrid { get; private set; }

        /// <summary>
        /// Switches off the previous button first so only one stays highlighted, then records and
        /// highlights the new pair.
        /// </summary>
        private void AnimateOnClick(Shape path, VisualElement text)
        {
            if (ActivButton != null)
                AnimateOffClick(ActivButton, ActivText);

            ActivButton = path;
            ActivText = text;
            path.Fill = new SolidColorBrush(OnColor);

            // The returned task is not awaited, so this returns at once while the animations run
            // for 100 ms.
            Task.WhenAny(
                path.ScaleTo(_buttonClickScale, _buttonClickAniSpeed),
                path.FadeTo(_buttonClickOpacity, _buttonClickAniSpeed),
                text.ScaleTo(_buttonClickScale, _buttonClickAniSpeed)
            );
        }

        /// <summary>
        /// With resetActiv false, the active pair is kept. EnableModeButton uses this to restore
        /// the mode button's normal look without clearing the selection.
        /// </summary>
        private void AnimateOffClick(Shape path, VisualElement text, bool resetActiv = true)
        {
            path.Fill = new SolidColorBrush(OffColor);

            Task.WhenAny(
                path.ScaleTo(_buttonNormalScale, _buttonClickAniSpeed),
                path.FadeTo(_buttonNormalOpacity, _buttonClickAniSpeed),
                text.ScaleTo(_buttonNormalScale, _buttonClickAniSpeed)
            );

            if (resetActiv)
            {
                ActivButton = null;
                ActivText = null;
            }
        }

        /// <summary>
        /// The event fires even while locked. Because no visuals change then, ActivButton never
        /// becomes the mode shape, and each locked click raises MenuClickedON again.
        /// </summary>
        private void ClickMode(object sender, EventArgs e)
        {
            if (ActivButton == modePath)
            {
                // Raised before the animation, so handlers still see the mode button as active.
                MenuClickedOFF?.Invoke(this, TachoButtons.MODE);
                if (!LockClickModeGrid)
                    AnimateOffClick(modePath, modeText);
            }
            else
            {
                // Raised before AnimateOnClick, so handlers still see the previous button as
                // active.
                MenuClickedON?.Invoke(this, TachoButtons.MODE);
                if (!LockClickModeGrid)
                    AnimateOnClick(modePath, modeText);
            }
        }

        private void ClickSettings(object sender, EventArgs e)
        {
            if (ActivButton == settingsPath)
            {
                MenuClickedOFF?.Invoke(this, TachoButtons.SETTINGS);
                AnimateOffClick(settingsPath, settingsText);
            }
            else
            {
                MenuClickedON?.Invoke(this, TachoButtons.SETTINGS);
                AnimateOnClick(settingsPath, settingsText);
            }
        }

        private void ClickTrip(object sender, EventArgs e)
        {
            if (ActivButton == tripPath)
            {
                MenuClickedOFF?.Invoke(this, TachoButtons.TRIP);
                AnimateOffClick(tripPath, trippText);
            }
            else
            {
                MenuClickedON?.Invoke(this, TachoButtons.TRIP);
                AnimateOnClick(tripPath, trippText);
            }
        }

        private void ClickInfo(object sender, EventArgs e)
        {
            if (ActivButton == infoPath)
            {
                // Unlike the other buttons, this animates first, so MenuClickedOFF handlers see
                // ActivButton already null.
                AnimateOffClick(infoPath, infoText);
                MenuClickedOFF?.Invoke(this, TachoButtons.INFO);
            }
            else
            {
                MenuClickedON?.Invoke(this, TachoButtons.INFO);
                AnimateOnClick(infoPath, infoText);
            }
        }

        /// <summary>
        /// Sets the normal look directly, with no animation, then slides the whole view back to
        /// offset 0,0 over 250 ms. It does nothing when no button is active.
        /// </summary>
        public void ResetButtonState()
        {
            if (ActivText == null || ActivButton == null)
                return;

            ActivButton.Fill = new SolidColorBrush(OffColor);
            ActivButton.Scale = _buttonNormalScale;
            ActivText.Scale = _buttonNormalScale;

            // Only the shape is dimmed, and the text keeps its opacity, as in AnimateOffClick.
            ActivButton.Opacity = _buttonNormalOpacity;

            ActivButton = null;
            ActivText = null;

            this.TranslateTo(0, 0, 250, Easing.SinIn);
        }

        /// <summary>
        /// Opacity 0.3 is dimmer than the normal 0.5, which shows the lock.
        /// </summary>
        public void DisableModeButton()
        {
            modePath.Opacity = 0.3;
            LockClickModeGrid = true;
        }

        /// <summary>
        /// If the mode button is active, nothing changes and the lock stays set.
        /// </summary>
        public void EnableModeButton()
        {
            if (ActivButton != modePath)
            {
                AnimateOffClick(modePath, modeText, false);
                // The lock is released through a posted main-thread callback, not at once, so
                // clicks handled before that callback still see the lock.
                Device.BeginInvokeOnMainThread(() => { LockClickModeGrid = false; });
            }
        }
    }
}
