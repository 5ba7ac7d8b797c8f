/*
 * Page code-behind that takes its view model from the Shiny container, sets the navigation bar
 * colours for each app theme, and opens a web shop page from a button.
 */
using System;
using CallaVik.ViewModels;
using Shiny;
using CallaVik.Const;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CallaVik.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class InfoPage : ContentPage
    {
        private InfoPageViewModel viewModel;
        public InfoPage()
        {
            InitializeComponent();

            BindingContext = viewModel = ShinyHost.Resolve<InfoPageViewModel>();

            // Throws InvalidCastException unless the app's main page is a NavigationPage.
            var navigationPage = (NavigationPage)Application.Current.MainPage;

            // The first colour applies in the light theme and the second in the dark theme.
            navigationPage.SetAppThemeColor(NavigationPage.BarTextColorProperty, Color.Black, Color.White);
            navigationPage.SetAppThemeColor(NavigationPage.BarBackgroundColorProperty, Color.White, Color.Black);
        }

        private async void Button_Clicked(object sender, EventArgs e)
        {
            await Application.Current.MainPage.Navigation.PushAsync(new WebShopPage(Urls.GetShopUrl()));
        }
    }
}
