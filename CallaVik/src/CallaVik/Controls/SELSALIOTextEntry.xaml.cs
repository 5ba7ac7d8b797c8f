/*
 * Implements a tappable toggle control. A tap flips CurrentState, passes the new state to
 * TapCommand and the Tap event, recolours the button, and swaps the icon, thumb offsets and title
 * to their on or off versions. It then animates the thumb and gives the button a short pulse.
 * Settings arrive as bindable properties, and a few of them have callbacks that repaint colours,
 * reshape corners, or copy the off values into the current icon and title the first time they are
 * set. CurrentState is a plain property read by every colour method, so repaints use whatever it
 * holds at that moment.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Shapes;
using Xamarin.Forms.Xaml;

namespace CallaVik.Controls
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class SELSALIOTextEntry : ContentView
	{
		/// <summary>
		/// Raised on every accepted tap, after TapCommand runs, carrying the state the control has
		/// just switched to.
		/// </summary>
		public event EventHandler<bool> Tap;

		/// <summary>
		/// Setting the off text colour repaints through RefreshTextUI. The on colours have no
		/// callback, so a change to them shows only at the next SetButtonColor or off-colour
		/// refresh.
		/// </summary>
		public static readonly BindableProperty TextOffColorProperty
			= BindableProperty.Create("TextOffColor", typeof(Color), typeof(Color), defaultBindingMode: BindingMode.TwoWay, propertyChanged: RefreshTextUI);

		public static readonly BindableProperty BackgroundOffColorProperty
			= BindableProperty.Create("BackgroundOffColor", typeof(Color), typeof(Color), defaultBindingMode: BindingMode.TwoWay, propertyChanged: RefreshBackgroundUI);

		public static readonly BindableProperty TextOnColorProperty
			= BindableProperty.Create("TextOnColor", typeof(Color), typeof(Color), defaultBindingMode: BindingMode.TwoWay);

		public static readonly BindableProperty BackgroundOnColorProperty
			= BindableProperty.Create("BackgroundOnColor", typeof(Color), typeof(Color), defaultBindingMode: BindingMode.TwoWay);

		public static readonly BindableProperty OffIconTranslationYProperty
			= BindableProperty.Create("OffIconTranslationY", typeof(double), typeof(double), defaultBindingMode: BindingMode.TwoWay);

		public static readonly BindableProperty OffIconTranslationXProperty
			= BindableProperty.Create("OffIconTranslationX", typeof(double), typeof(double), defaultBindingMode: BindingMode.TwoWay);

		public static readonly BindableProperty OnIconTranslationYProperty
			= BindableProperty.Create("OnIconTranslationY", typeof(double), typeof(double), defaultBindingMode: BindingMode.TwoWay);

		public static readonly BindableProperty OnIconTranslationXProperty
			= BindableProperty.Create("OnIconTranslationX", typeof(double), typeof(double), defaultBindingMode: BindingMode.TwoWay);

		public static readonly BindableProperty CurrentIconTemplateProperty
			= BindableProperty.Create("CurrentIconTemplate", typeof(GeometryGroup), typeof(GeometryGroup), null, defaultBindingMode: BindingMode.TwoWay);

		public static readonly BindableProperty OffIconTemplateProperty
			= BindableProperty.Create("OffIconTemplate", typeof(GeometryGroup), typeof(GeometryGroup), null, defaultBindingMode: BindingMode.TwoWay, propertyChanging: OffIconPropertyChangingEvent);

		public static readonly BindableProperty OnIconTemplateProperty
			= BindableProperty.Create("OnIconTemplate", typeof(GeometryGroup), typeof(GeometryGroup), null, defaultBindingMode: BindingMode.TwoWay);

		public static readonly BindableProperty HeaderTitleProperty
			= BindableProperty.Create("HeaderTitle", typeof(string), typeof(string), defaultBindingMode: BindingMode.TwoWay);

		public static readonly BindableProperty TitleProperty
			= BindableProperty.Create("Title", typeof(string), typeof(string), defaultBindingMode: BindingMode.TwoWay);

		public static readonly BindableProperty OffTitleProperty
			= BindableProperty.Create("OffTitle", typeof(string), typeof(string), defaultBindingMode: BindingMode.TwoWay, propertyChanging: OffTitlePropertyChangingEvent);

		public static readonly BindableProperty OnTitleProperty
			= BindableProperty.Create("OnTitle", typeof(string), typeof(string), defaultBindingMode: BindingMode.TwoWay);

		public static readonly BindableProperty ValueProperty
			= BindableProperty.Create("Value", typeof(string), typeof(string), defaultBindingMode: BindingMode.TwoWay);

		public static readonly BindableProperty IsThumbEnabledProperty
			= BindableProperty.Create("IsThumbEnabled", typeof(bool), typeof(bool), defaultBindingMode: BindingMode.TwoWay);

		/// <summary>
		/// Assigning this reshapes the corners through SetDesign before the new value is stored.
		/// </summary>
		public static readonly BindableProperty HasButtonProperty
			= BindableProperty.Create("HasButton", typeof(bool), typeof(bool), defaultBindingMode: BindingMode.TwoWay, propertyChanging: HasButtonPropertyChangingEvent);

		public static readonly BindableProperty IsButtonColorEnabledProperty
			= BindableProperty.Create("IsButtonColorEnabled", typeof(bool), typeof(bool), defaultBindingMode: BindingMode.TwoWay);
		
		public static readonly BindableProperty TapCommandProperty
			= BindableProperty.Create("TapCommand", typeof(ICommand), typeof(ICommand), defaultBindingMode: BindingMode.TwoWay);

		public static readonly BindableProperty TextWhenOffProperty
			= BindableProperty.Create("TextWhenOff", typeof(string), typeof(string), defaultBindingMode: BindingMode.TwoWay, propertyChanging: TextWhenOffPropertyChangingEvent);

		/// <summary>
		/// Chooses the button background with the same test as SetButtonColor. With
		/// IsButtonColorEnabled false and TextWhenOff null, neither branch matches and the
		/// background is left as it was.
		/// </summary>
		private static void RefreshBackgroundUI(BindableObject bindable, object oldValue, object newValue)
		{
			SELSALIOTextEntry selsaLioSwitch = bindable as SELSALIOTextEntry;
			if (selsaLioSwitch != null)
			{
				// The on branch wins whenever TextWhenOff holds any non-null text other than
				// "OFF", whatever CurrentState is. For example, "AUTO" always gives the on
				// background.
				if ((selsaLioSwitch.IsButtonColorEnabled && selsaLioSwitch.CurrentState) || (selsaLioSwitch.TextWhenOff != null && selsaLioSwitch.TextWhenOff != "OFF"))
				{
					selsaLioSwitch.buttom.BackgroundColor = selsaLioSwitch.BackgroundOnColor;
				}
				else if ((selsaLioSwitch.IsButtonColorEnabled && !selsaLioSwitch.CurrentState) || (selsaLioSwitch.TextWhenOff != null && selsaLioSwitch.TextWhenOff == "OFF"))
				{
					// In the off case the incoming colour is applied directly. It is the new
					// BackgroundOffColor that triggered this callback.
					selsaLioSwitch.buttom.BackgroundColor = (Color)newValue;
				}
			}
		}

		/// <summary>
		/// The text-colour counterpart of RefreshBackgroundUI, with the same branch conditions and
		/// the same no-change case.
		/// </summary>
		private static void RefreshTextUI(BindableObject bindable, object oldValue, object newValue)
		{
			SELSALIOTextEntry selsaLioSwitch = bindable as SELSALIOTextEntry;
			if (selsaLioSwitch != null)
			{
				if ((selsaLioSwitch.IsButtonColorEnabled && selsaLioSwitch.CurrentState) || (selsaLioSwitch.TextWhenOff != null && selsaLioSwitch.TextWhenOff != "OFF"))
				{
					selsaLioSwitch.buttonTitle.TextColor = selsaLioSwitch.TextOnColor;
				}
				else if ((selsaLioSwitch.IsButtonColorEnabled && !selsaLioSwitch.CurrentState) || (selsaLioSwitch.TextWhenOff != null && selsaLioSwitch.TextWhenOff == "OFF"))
				{
					selsaLioSwitch.buttonTitle.TextColor = (Color)newValue;
				}
			}
		}

		/// <summary>
		/// Runs before the value is stored, so a null oldValue marks the first assignment. Only
		/// that first icon is copied into CurrentIconTemplate, and later changes leave the shown
		/// icon alone.
		/// </summary>
		private static void OffIconPropertyChangingEvent(BindableObject bindable, object oldValue, object newValue)
		{
			if (oldValue == null)
			{
				bindable.SetValue(CurrentIconTemplateProperty, newValue);
			}
		}

		/// <summary>
		/// On the first assignment of OffTitle, the visible Title is seeded the same way, so the
		/// control opens with the off label.
		/// </summary>
		private static void OffTitlePropertyChangingEvent(BindableObject bindable, object oldValue, object newValue)
		{
			if (oldValue == null)
			{
				bindable.SetValue(TitleProperty, newValue);
			}
		}

		private static void HasButtonPropertyChangingEvent(BindableObject bindable, object oldValue, object newValue)
		{
			(bindable as SELSALIOTextEntry).SetDesign((bool)newValue);
		}

		/// <summary>
		/// propertyChanging fires while TextWhenOff still returns the old text, so the new text is
		/// passed explicitly.
		/// </summary>
		private static void TextWhenOffPropertyChangingEvent(BindableObject bindable, object oldValue, object newValue)
		{
			(bindable as SELSALIOTextEntry).SetButtonColor((string)newValue);
		}

		public double OffIconTranslationY
		{
			set { SetValue(OffIconTranslationYProperty, value); }
			get { return (double)GetValue(OffIconTranslationYProperty); }
		}

		public double OffIconTranslationX
		{
			set { SetValue(OffIconTranslationXProperty, value); }
			get { return (double)GetValue(OffIconTranslationXProperty); }
		}

		public double OnIconTranslationY
		{
			set { SetValue(OnIconTranslationYProperty, value); }
			get { return (double)GetValue(OnIconTranslationYProperty); }
		}

		public double OnIconTranslationX
		{
			set { SetValue(OnIconTranslationXProperty, value); }
			get { return (double)GetValue(OnIconTranslationXProperty); }
		}

		public string Value
		{
			set { SetValue(ValueProperty, value); }
			get { return (string)GetValue(ValueProperty); }
		}

		public GeometryGroup OnIconTemplate
		{
			set { SetValue(OnIconTemplateProperty, value); }
			get { return (GeometryGroup)GetValue(OnIconTemplateProperty); }
		}

		public GeometryGroup OffIconTemplate
		{
			set { SetValue(OffIconTemplateProperty, value); }
			get { return (GeometryGroup)GetValue(OffIconTemplateProperty); }
		}

		public GeometryGroup CurrentIconTemplate
		{
			set { SetValue(CurrentIconTemplateProperty, value); }
			get { return (GeometryGroup)GetValue(CurrentIconTemplateProperty); }
		}

		public string HeaderTitle
		{
			set { SetValue(HeaderTitleProperty, value); }
			get { return (string)GetValue(HeaderTitleProperty); }
		}

		public string OnTitle
		{
			set { SetValue(OnTitleProperty, value); }
			get { return (string)GetValue(OnTitleProperty); }
		}

		public string OffTitle
		{
			set { SetValue(OffTitleProperty, value); }
			get { return (string)GetValue(OffTitleProperty); }
		}

		public string Title
		{
			set { SetValue(TitleProperty, value); }
			get { return (string)GetValue(TitleProperty); }
		}

		public bool IsThumbEnabled
		{
			set { SetValue(IsThumbEnabledProperty, value); }
			get { return (bool)GetValue(IsThumbEnabledProperty); }
		}

		public bool HasButton
		{
			set { SetValue(HasButtonProperty, value); }
			get { return (bool)GetValue(HasButtonProperty); }
		}

		public bool IsButtonColorEnabled
		{
			set { SetValue(IsButtonColorEnabledProperty, value); }
			get { return (bool)GetValue(IsButtonColorEnabledProperty); }
		}

		public string TextWhenOff
		{
			set { SetValue(TextWhenOffProperty, value); }
			get { return (string)GetValue(TextWhenOffProperty); }
		}

		public ICommand TapCommand
		{
			get { return (ICommand)GetValue(TapCommandProperty); }
			set { SetValue(TapCommandProperty, value); }
		}

		public Color TextOffColor
		{
			get { return (Color)GetValue(TextOffColorProperty); }
			set { SetValue(TextOffColorProperty, value); }
		}

		public Color TextOnColor
		{
			get { return (Color)GetValue(TextOnColorProperty); }
			set { SetValue(TextOnColorProperty, value); }
		}

		public Color BackgroundOnColor
		{
			get { return (Color)GetValue(BackgroundOnColorProperty); }
			set { SetValue(BackgroundOnColorProperty, value); }
		}

		public Color BackgroundOffColor
		{
			get { return (Color)GetValue(BackgroundOffColorProperty); }
			set { SetValue(BackgroundOffColorProperty, value); }
		}

		/// <summary>
		/// Not bindable and has no change callback, so setting it from outside does not repaint
		/// anything until the next tap or colour refresh.
		/// </summary>
		public bool CurrentState { set; get; }

		public SELSALIOTextEntry()
		{
			InitializeComponent();
			// Makes the markup's bindings resolve against this control's own properties.
			BindingContext = this;
		}

		/// <summary>
		/// CornerRadius takes topLeft, topRight, bottomLeft, bottomRight. With a button, only the
		/// left corners are rounded (20 on iOS, 24 elsewhere) and the right side stays square.
		/// Without one, all four corners are rounded.
		/// </summary>
		public void SetDesign(bool hasButton)
		{
			switch (Device.RuntimePlatform)
			{
				case Device.iOS:
					if (hasButton)
					{
						selsaLioSwitch.CornerRadius = new CornerRadius(20, 0, 20, 0);
					}
					else
					{
						selsaLioSwitch.CornerRadius = new CornerRadius(20);
					}
					break;
				case Device.Android:
				case Device.UWP:
				default:
					if (hasButton)
					{
						selsaLioSwitch.CornerRadius = new CornerRadius(24, 0, 24, 0);
					}
					else
					{
						selsaLioSwitch.CornerRadius = new CornerRadius(24);
					}
					break;
			}
		}

		/// <summary>
		/// Applies both on colours or both off colours. If IsButtonColorEnabled is false and bttext
		/// is null, nothing changes. Example: IsButtonColorEnabled false with bttext "OFF" gives
		/// the off colours, while bttext "ON" gives the on colours regardless of state.
		/// </summary>
		public void SetButtonColor(string bttext)
		{
			if ((IsButtonColorEnabled && CurrentState) || (bttext != null && bttext != "OFF"))
			{
				buttonTitle.TextColor = TextOnColor;
				buttom.BackgroundColor = BackgroundOnColor;
			}
			else if ((IsButtonColorEnabled && !CurrentState) || (bttext != null && bttext == "OFF"))
			{
				buttonTitle.TextColor = TextOffColor;
				buttom.BackgroundColor = BackgroundOffColor;
			}
		}

		/// <summary>
		/// The tap handler that drives the control. Every later step reads the state as it stands
		/// after the flip.
		/// </summary>
		void SwitchTapped(object sender, EventArgs e)
		{
			// IsThumbEnabled blocks the tap only when the sender is a SELSALIOTextEntry. Taps from
			// any other sender always toggle.
			if (sender is SELSALIOTextEntry)
			{
				if (!IsThumbEnabled)
				{
					return;
				}
			}
			// The state is flipped first so the command, the event and the recolouring all see the
			// new state.
			CurrentState = !CurrentState;
			// CanExecute is not consulted. The command runs with the new state as its parameter.
			TapCommand?.Execute(CurrentState);
			Tap?.Invoke(this, CurrentState);

			SetButtonColor(TextWhenOff);
			// Switching to on needs only OnIconTemplate. Switching back to off needs both
			// templates, so with no on icon the icon, offsets and title never change.
			if (OnIconTemplate != null && CurrentState)
			{
				CurrentIconTemplate = OnIconTemplate;
				// These offsets place the thumb immediately. When IsThumbEnabled is true, the
				// animation below then moves it on from here.
				switchThump.TranslationX = OnIconTranslationX;
				switchThump.TranslationY = OnIconTranslationY;
				// The title changes only when OnTitle is non-empty.
				if (!String.IsNullOrEmpty(OnTitle) && !String.IsNullOrEmpty(OnTitle))
				{
					Title = OnTitle;
				}
			}
			else if (OffIconTemplate != null && OnIconTemplate != null && !CurrentState)
			{
				CurrentIconTemplate = OffIconTemplate;
				switchThump.TranslationX = OffIconTranslationX;
				switchThump.TranslationY = OffIconTranslationY;
				// Here both OnTitle and OffTitle must be non-empty before the off title is shown.
				if (!String.IsNullOrEmpty(OnTitle) && !String.IsNullOrEmpty(OffTitle))
				{
					Title = OffTitle;
				}
			}
			if (IsThumbEnabled)
			{
				if (CurrentState)
				{
					AnimateSwitchOn(true);
				}
				else
				{
					AnimateSwitchOff(true);
				}
			}
			// Passing false plays only the button pulse, on every tap, whichever way the state
			// went.
			if (HasButton)
			{
				AnimateSwitchOn(false);
			}
		}

		/// <summary>
		/// Does nothing when switchOrButton is false. Being async void, it starts the animation
		/// without SwitchTapped waiting for it.
		/// </summary>
		private async void AnimateSwitchOff(bool switchOrButton)
		{
			if (switchOrButton)
			{
			// The thumb slides to TranslationX 1 and the title to 15, both over 250 ms. WhenAny
			// completes when the first of the two finishes.
			await Task.WhenAny(
				  switchThump.TranslateTo(1, switchThump.Y, 250),
				  buttonTitle.TranslateTo(15, 0, 250));
			}
		}

		private async void AnimateSwitchOn(bool switchOrButton)
		{
			if (switchOrButton)
			{
			// The thumb's target is the right edge less its width plus one pixel. For example,
			// Bounds.Right 120 and width 40 give TranslationX 79, while the title shifts 15 to the
			// left.
			await Task.WhenAny(
				switchThump.TranslateTo(selsaLioSwitch.Bounds.Right - (switchThump.Width + 1), switchThump.Y, 250),
				buttonTitle.TranslateTo(-15, 0, 250));
			}
			else
			{
				// The two awaits run in sequence, growing the button to 110% and back, 50 ms each.
				await buttom.ScaleTo(1.1, 50);
				await buttom.ScaleTo(1, 50);
			}
		}
	}
}
