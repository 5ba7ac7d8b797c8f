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

		public static readonly BindableProperty OnIconTemplateProperty
			= BindableProperty.Create("OnIconTemplate", typeof(GeometryGroup), typeof(SELSALIOSwitch));

		public static readonly BindableProperty CurrentIconTemplateProperty
			= BindableProperty.Create("CurrentIconTemplate", typeof(GeometryGroup), typeof(SELSALIOSwitch));

		public static readonly BindableProperty IsThumbEnabledProperty
			= BindableProperty.Create("IsThumbEnabled", typeof(bool), typeof(SELSALIOSwitch));

		public static readonly BindableProperty IsButtonColorEnabledProperty
			= BindableProperty.Create("IsButtonColorEnabled", typeof(bool), typeof(SELSALIOSwitch));

		public static readonly BindableProperty IsRadioButtonProperty
			= BindableProperty.Create("IsRadioButton", typeof(bool), typeof(SELSALIOSwitch));

		public static readonly BindableProperty IsLoadingProperty
			= BindableProperty.Create("IsLoading", typeof(bool), typeof(SELSALIOSwitch));

		public static readonly BindableProperty HasSliderProperty
			= BindableProperty.Create("HasSlider", typeof(bool), typeof(SELSALIOSwitch));

		public static readonly BindableProperty SliderValueProperty
			= BindableProperty.Create("SliderValue", typeof(double), typeof(SELSALIOSwitch), defaultBindingMode: BindingMode.TwoWay);

		public static readonly BindableProperty SliderDragCompletedCommandProperty
			= BindableProperty.Create("SliderDragCompletedCommand", typeof(ICommand), typeof(SELSALIOSwitch));

		public static readonly BindableProperty StartStateProperty
			= BindableProperty.Create("StartState", typeof(bool), typeof(SELSALIOSwitch));

		public static readonly BindableProperty ToggledCommandProperty
			= BindableProperty.Create("ToggledCommand", typeof(ICommand), typeof(SELSALIOSwitch));

		public static readonly BindableProperty CurrentStateProperty
			= BindableProperty.Create("CurrentState", typeof(bool), typeof(SELSALIOSwitch));

		public string Title { get => (string)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
		public string HeaderTitle { get => (string)GetValue(HeaderTitleProperty); set => SetValue(HeaderTitleProperty, value); }
		public string IconText { get => (string)GetValue(IconTextProperty); set => SetValue(IconTextProperty, value); }
		public bool IconOrText { get => (bool)GetValue(IconOrTextProperty); set => SetValue(IconOrTextProperty, value); }
		public SwitchMode CustomSwitchMode { get => (SwitchMode)GetValue(CustomSwitchModeProperty); set => SetValue(CustomSwitchModeProperty, value); }
		public Color TextOffColor { get => (Color)GetValue(TextOffColorProperty); set => SetValue(TextOffColorProperty, value); }
		public Color TextOnColor { get => (Color)GetValue(TextOnColorProperty); set => SetValue(TextOnColorProperty, value); }
		public Color BackgroundOffColor { get => (Color)GetValue(BackgroundOffColorProperty); set => SetValue(BackgroundOffColorProperty, value); }
		public Color BackgroundOnColor { get => (Color)GetValue(BackgroundOnColorProperty); set => SetValue(BackgroundOnColorProperty, value); }
		public double OffIconTranslationX { get => (double)GetValue(OffIconTranslationXProperty); set => SetValue(OffIconTranslationXProperty, value); }
		public double OffIconTranslationY { get => (double)GetValue(OffIconTranslationYProperty); set => SetValue(OffIconTranslationYProperty, value); }
		public double OnIconTranslationX { get => (double)GetValue(OnIconTranslationXProperty); set => SetValue(OnIconTranslationXProperty, value); }
		public double OnIconTranslationY { get => (double)GetValue(OnIconTranslationYProperty); set => SetValue(OnIconTranslationYProperty, value); }
		public GeometryGroup OffIconTemplate { get => (GeometryGroup)GetValue(OffIconTemplateProperty); set => SetValue(OffIconTemplateProperty, value); }
		public GeometryGroup OnIconTemplate { get => (GeometryGroup)GetValue(OnIconTemplateProperty); set => SetValue(OnIconTemplateProperty, value); }
		public GeometryGroup CurrentIconTemplate { get => (GeometryGroup)GetValue(CurrentIconTemplateProperty); set => SetValue(CurrentIconTemplateProperty, value); }
		public bool IsThumbEnabled { get => (bool)GetValue(IsThumbEnabledProperty); set => SetValue(IsThumbEnabledProperty, value); }
		public bool IsButtonColorEnabled { get => (bool)GetValue(IsButtonColorEnabledProperty); set => SetValue(IsButtonColorEnabledProperty, value); }
		public bool IsRadioButton { get => (bool)GetValue(IsRadioButtonProperty); set => SetValue(IsRadioButtonProperty, value); }
		public bool IsLoading { get => (bool)GetValue(IsLoadingProperty); set => SetValue(IsLoadingProperty, value); }
		public bool HasSlider { get => (bool)GetValue(HasSliderProperty); set => SetValue(HasSliderProperty, value); }
		public double SliderValue { get => (double)GetValue(SliderValueProperty); set => SetValue(SliderValueProperty, value); }
		public ICommand SliderDragCompletedCommand { get => (ICommand)GetValue(SliderDragCompletedCommandProperty); set => SetValue(SliderDragCompletedCommandProperty, value); }
		public bool StartState { get => (bool)GetValue(StartStateProperty); set => SetValue(StartStateProperty, value); }
		public ICommand ToggledCommand { get => (ICommand)GetValue(ToggledCommandProperty); set => SetValue(ToggledCommandProperty, value); }

		/// <summary>
		/// True means on. Set by a user tap or by Tapped.
		/// </summary>
		public bool CurrentState { get => (bool)GetValue(CurrentStateProperty); private set => SetValue(CurrentStateProperty, value); }

		public SELSALIOSwitch()
		{
			InitializeComponent();
			// The inner XAML bindings resolve against this control's own bindable properties.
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
			var animation = SetState(!CurrentState);
			ToggledCommand?.Execute(this);
			await animation;
		}

		void SliderDragCompleted(object sender, EventArgs e) => SliderDragCompletedCommand?.Execute(slider.Value);

		private Task SetState(bool state)
		{
			CurrentState = state;
			if (IsButtonColorEnabled)
			{
				selsaLioSwitch.BackgroundColor = state ? BackgroundOnColor : BackgroundOffColor;
				buttonTitle.TextColor = state ? TextOnColor : TextOffColor;
			}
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
