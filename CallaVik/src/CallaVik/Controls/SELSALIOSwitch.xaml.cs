/*
 * A tappable switch whose XAML parts (selsaLioSwitch, buttonTitle, switchThump, slider) bind
 * against the control itself, because the constructor makes it its own binding context. The on/off
 * state lives in CurrentState, which only SetState writes. SetState also swaps the colours, picks
 * the icon geometry and slides the thumb over 250 ms. The tap handler SwitchTapped runs
 * ToggledCommand after changing state; Tapped, for callers in code, runs no command. The slider's
 * drag end passes the slider's value to SliderDragCompletedCommand.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Shapes;
using Xamarin.Forms.Xaml;
using ZalteVo.Enums;

namespace CallaVik.Controls
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class SELSALIOSwitch : ContentView
	{
		public static readonly BindableProperty TitleProperty
			= BindableProperty.Create("Title", typeof(string), typeof(SELSALIOSwitch));

		public static readonly BindableProperty HeaderTitleProperty
			= BindableProperty.Create("HeaderTitle", typeof(string), typeof(SELSALIOSwitch));

		public static readonly BindableProperty IconTextProperty
			= BindableProperty.Create("IconText", typeof(string), typeof(SELSALIOSwitch));

		public static readonly BindableProperty IconOrTextProperty
			= BindableProperty.Create("IconOrText", typeof(bool), typeof(SELSALIOSwitch));

		public static readonly BindableProperty CustomSwitchModeProperty
			= BindableProperty.Create("CustomSwitchMode", typeof(SwitchMode), typeof(SELSALIOSwitch));

		public static readonly BindableProperty TextOffColorProperty
			= BindableProperty.Create("TextOffColor", typeof(Color), typeof(SELSALIOSwitch), Color.Default);

		public static readonly BindableProperty TextOnColorProperty
			= BindableProperty.Create("TextOnColor", typeof(Color), typeof(SELSALIOSwitch), Color.Default);

		public static readonly BindableProperty BackgroundOffColorProperty
			= BindableProperty.Create("BackgroundOffColor", typeof(Color), typeof(SELSALIOSwitch), Color.Default);

		public static readonly BindableProperty BackgroundOnColorProperty
			= BindableProperty.Create("BackgroundOnColor", typeof(Color), typeof(SELSALIOSwitch), Color.Default);

		public static readonly BindableProperty OffIconTranslationXProperty
			= BindableProperty.Create("OffIconTranslationX", typeof(double), typeof(SELSALIOSwitch));

		/// <summary>
		/// OffIconTranslationY and OnIconTranslationY are the thumb's target Y offsets in SetState
		/// for the off and on states.
		/// </summary>
		public static readonly BindableProperty OffIconTranslationYProperty
			= BindableProperty.Create("OffIconTranslationY", typeof(double), typeof(SELSALIOSwitch));

		public static readonly BindableProperty OnIconTranslationXProperty
			= BindableProperty.Create("OnIconTranslationX", typeof(double), typeof(SELSALIOSwitch));

		public static readonly BindableProperty OnIconTranslationYProperty
			= BindableProperty.Create("OnIconTranslationY", typeof(double), typeof(SELSALIOSwitch));

		/// <summary>
		/// Only an assignment from null seeds CurrentIconTemplate, as in SELSALIOTextEntry.
		/// </summary>
		public static readonly BindableProperty OffIconTemplateProperty
			= BindableProperty.Create("OffIconTemplate", typeof(GeometryGroup), typeof(SELSALIOSwitch), propertyChanging: (b, o, n) => { if (o == null) b.SetValue(CurrentIconTemplateProperty, n); });

		/// <summary>
		/// Shown while on; if it is null, an on state shows OffIconTemplate instead.
		/// </summary>
		public static readonly BindableProperty OnIconTemplateProperty
			= BindableProperty.Create("OnIconTemplate", typeof(GeometryGroup), typeof(SELSALIOSwitch));

		/// <summary>
		/// The geometry the view shows; written by OffIconTemplate's changing callback and by
		/// SetState.
		/// </summary>
		public static readonly BindableProperty CurrentIconTemplateProperty
			= BindableProperty.Create("CurrentIconTemplate", typeof(GeometryGroup), typeof(SELSALIOSwitch));

		/// <summary>
		/// False makes SwitchTapped ignore taps, while Tapped can still change the state.
		/// </summary>
		public static readonly BindableProperty IsThumbEnabledProperty
			= BindableProperty.Create("IsThumbEnabled", typeof(bool), typeof(SELSALIOSwitch));

		/// <summary>
		/// When false, SetState leaves the background and title colours as they are.
		/// </summary>
		public static readonly BindableProperty IsButtonColorEnabledProperty
			= BindableProperty.Create("IsButtonColorEnabled", typeof(bool), typeof(SELSALIOSwitch));

		public static readonly BindableProperty IsRadioButtonProperty
			= BindableProperty.Create("IsRadioButton", typeof(bool), typeof(SELSALIOSwitch));

		public static readonly BindableProperty IsLoadingProperty
			= BindableProperty.Create("IsLoading", typeof(bool), typeof(SELSALIOSwitch));

		public static readonly BindableProperty HasSliderProperty
			= BindableProperty.Create("HasSlider", typeof(bool), typeof(SELSALIOSwitch));

		/// <summary>
		/// Two-way by default, so a binding on it receives the slider's moves.
		/// </summary>
		public static readonly BindableProperty SliderValueProperty
			= BindableProperty.Create("SliderValue", typeof(double), typeof(SELSALIOSwitch), defaultBindingMode: BindingMode.TwoWay);

		public static readonly BindableProperty SliderDragCompletedCommandProperty
			= BindableProperty.Create("SliderDragCompletedCommand", typeof(ICommand), typeof(SELSALIOSwitch));

		/// <summary>
		/// The state Tapped applies when it is not forced.
		/// </summary>
		public static readonly BindableProperty StartStateProperty
			= BindableProperty.Create("StartState", typeof(bool), typeof(SELSALIOSwitch));

		/// <summary>
		/// Executed with the switch itself as parameter, not with the new state.
		/// </summary>
		public static readonly BindableProperty ToggledCommandProperty
			= BindableProperty.Create("ToggledCommand", typeof(ICommand), typeof(SELSALIOSwitch));

		public static readonly BindableProperty CurrentStateProperty
			= BindableProperty.Create("CurrentState", typeof(bool), typeof(SELSALIOSwitch));

		public string Title
		{
			set { SetValue(TitleProperty, value); }
			get { return (string)GetValue(TitleProperty); }
		}

		public string HeaderTitle
		{
			set { SetValue(HeaderTitleProperty, value); }
			get { return (string)GetValue(HeaderTitleProperty); }
		}

		public string IconText
		{
			set { SetValue(IconTextProperty, value); }
			get { return (string)GetValue(IconTextProperty); }
		}

		public bool IconOrText
		{
			set { SetValue(IconOrTextProperty, value); }
			get { return (bool)GetValue(IconOrTextProperty); }
		}

		public SwitchMode CustomSwitchMode
		{
			set { SetValue(CustomSwitchModeProperty, value); }
			get { return (SwitchMode)GetValue(CustomSwitchModeProperty); }
		}

		public Color TextOffColor
		{
			set { SetValue(TextOffColorProperty, value); }
			get { return (Color)GetValue(TextOffColorProperty); }
		}

		public Color TextOnColor
		{
			set { SetValue(TextOnColorProperty, value); }
			get { return (Color)GetValue(TextOnColorProperty); }
		}

		public Color BackgroundOffColor
		{
			set { SetValue(BackgroundOffColorProperty, value); }
			get { return (Color)GetValue(BackgroundOffColorProperty); }
		}

		public Color BackgroundOnColor
		{
			set { SetValue(BackgroundOnColorProperty, value); }
			get { return (Color)GetValue(BackgroundOnColorProperty); }
		}

		public double OffIconTranslationX
		{
			set { SetValue(OffIconTranslationXProperty, value); }
			get { return (double)GetValue(OffIconTranslationXProperty); }
		}

		public double OffIconTranslationY
		{
			set { SetValue(OffIconTranslationYProperty, value); }
			get { return (double)GetValue(OffIconTranslationYProperty); }
		}

		public double OnIconTranslationX
		{
			set { SetValue(OnIconTranslationXProperty, value); }
			get { return (double)GetValue(OnIconTranslationXProperty); }
		}

		public double OnIconTranslationY
		{
			set { SetValue(OnIconTranslationYProperty, value); }
			get { return (double)GetValue(OnIconTranslationYProperty); }
		}

		public GeometryGroup OffIconTemplate
		{
			set { SetValue(OffIconTemplateProperty, value); }
			get { return (GeometryGroup)GetValue(OffIconTemplateProperty); }
		}

		public GeometryGroup OnIconTemplate
		{
			set { SetValue(OnIconTemplateProperty, value); }
			get { return (GeometryGroup)GetValue(OnIconTemplateProperty); }
		}

		public GeometryGroup CurrentIconTemplate
		{
			set { SetValue(CurrentIconTemplateProperty, value); }
			get { return (GeometryGroup)GetValue(CurrentIconTemplateProperty); }
		}

		public bool IsThumbEnabled
		{
			set { SetValue(IsThumbEnabledProperty, value); }
			get { return (bool)GetValue(IsThumbEnabledProperty); }
		}

		public bool IsButtonColorEnabled
		{
			set { SetValue(IsButtonColorEnabledProperty, value); }
			get { return (bool)GetValue(IsButtonColorEnabledProperty); }
		}

		public bool IsRadioButton
		{
			set { SetValue(IsRadioButtonProperty, value); }
			get { return (bool)GetValue(IsRadioButtonProperty); }
		}

		public bool IsLoading
		{
			set { SetValue(IsLoadingProperty, value); }
			get { return (bool)GetValue(IsLoadingProperty); }
		}

		public bool HasSlider
		{
			set { SetValue(HasSliderProperty, value); }
			get { return (bool)GetValue(HasSliderProperty); }
		}

		public double SliderValue
		{
			set { SetValue(SliderValueProperty, value); }
			get { return (double)GetValue(SliderValueProperty); }
		}

		public ICommand SliderDragCompletedCommand
		{
			set { SetValue(SliderDragCompletedCommandProperty, value); }
			get { return (ICommand)GetValue(SliderDragCompletedCommandProperty); }
		}

		public bool StartState
		{
			set { SetValue(StartStateProperty, value); }
			get { return (bool)GetValue(StartStateProperty); }
		}

		public ICommand ToggledCommand
		{
			set { SetValue(ToggledCommandProperty, value); }
			get { return (ICommand)GetValue(ToggledCommandProperty); }
		}

		/// <summary>
		/// True means on. Set by a user tap or by Tapped.
		/// </summary>
		public bool CurrentState
		{
			private set { SetValue(CurrentStateProperty, value); }
			get { return (bool)GetValue(CurrentStateProperty); }
		}

		public SELSALIOSwitch()
		{
			InitializeComponent();
			// Makes the XAML inside read this control's own properties rather than an inherited
			// context.
			BindingContext = this;
		}

		/// <summary>
		/// Sets the state from code and runs no command: force sets it to state, otherwise it is
		/// taken from StartState.
		/// </summary>
		public Task Tapped(bool force, bool state = false) => SetState(force ? state : StartState);

		/// <summary>
		/// A user tap flips the state only while the thumb is enabled, then runs ToggledCommand
		/// with this switch, so the command reads the new state and the title.
		/// </summary>
		async void SwitchTapped(object sender, EventArgs e)
		{
			if (!IsThumbEnabled)
			{
				return;
			}
			// SetState writes CurrentState at once and returns the running animation, so the
			// command on the next line already sees the new state; awaiting only afterwards keeps
			// the command from waiting out the 250 ms slide.
			var animation = SetState(!CurrentState);
			ToggledCommand?.Execute(this);
			await animation;
		}

		/// <summary>
		/// The value is read from the slider element at drag end.
		/// </summary>
		void SliderDragCompleted(object sender, EventArgs e) => SliderDragCompletedCommand?.Execute(slider.Value);

		/// <summary>
		/// Returns the thumb's TranslateTo task; when on, x goes to track width minus thumb width
		/// minus 1, e.g. track 60 and thumb 26 give 33, and when off, x goes to 1.
		/// </summary>
		private Task SetState(bool state)
		{
			// Written first, so the colours and the icon below follow the new state.
			CurrentState = state;
			if (IsButtonColorEnabled)
			{
				selsaLioSwitch.BackgroundColor = state ? BackgroundOnColor : BackgroundOffColor;
				buttonTitle.TextColor = state ? TextOnColor : TextOffColor;
			}
			// If both templates are null, CurrentIconTemplate keeps whatever it held.
			if (state && OnIconTemplate != null)
			{
				CurrentIconTemplate = OnIconTemplate;
			}
			else if (OffIconTemplate != null)
			{
				CurrentIconTemplate = OffIconTemplate;
			}
			// The thumb stops 1 unit short of either edge.
			return switchThump.TranslateTo(state ? selsaLioSwitch.Width - (switchThump.Width + 1) : 1, state ? OnIconTranslationY : OffIconTranslationY, 250);
		}
	}
}
