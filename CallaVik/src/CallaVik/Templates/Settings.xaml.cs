/*
 * A settings content view whose LoadSettings calls Tapped(false, false) on four XAML-named
 * children: unit, theme, lang and notify.
 */
using ZalteVo.Enums;
using ZalteVo.RESX;
using Xamarin.Forms;
using Xamarin.Forms.PancakeView;
using Xamarin.Forms.Shapes;
using Xamarin.Forms.Xaml;

namespace CallaVik.Templates {
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Settings : ContentView 
    {
        public Settings()
        {
            // This assigns the XAML-named fields, so LoadSettings only works after the constructor
            // has run.
            InitializeComponent();
        }
        public void LoadSettings()
        {
            unit.Tapped(false, false);
            theme.Tapped(false, false);
            lang.Tapped(false, false);
            notify.Tapped(false, false);
        }
    }
}
