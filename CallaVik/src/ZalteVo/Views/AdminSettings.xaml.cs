/*
 * Builds an admin settings page that recolors the app's root navigation bar for light and dark
 * themes and binds the page to a new AdminSettingsViewModel.
 */
using System.Reactive.Linq;
using Xamarin.Forms;

using CallaVik.ViewModels;
using Shiny;
using CallaVik.Services;

namespace ZalteVo.Views
{
    public partial class AdminSettings : ContentPage
    {
        public AdminSettings()
        {
            InitializeComponent();

            // CODE FOR CHANGING NAVIGATION BAR 
            // SEE EXPLANATION AT https://stackoverflow.com/questions/39041844/change-navigationpage-bartextcolor-in-xamarin-forms/51573672

            var navigationPage = (NavigationPage)Application.Current.MainPage;
            // The first color applies in the light theme and the second in the dark theme; this
            // changes the shared root NavigationPage, not just this page.
            navigationPage.SetAppThemeColor(NavigationPage.BarTextColorProperty, Color.Black, Color.White);
            navigationPage.SetAppThemeColor(NavigationPage.BarBackgroundColorProperty, Color.White, Color.Black);

            BindingContext = new AdminSettingsViewModel();
        }

    }
}
