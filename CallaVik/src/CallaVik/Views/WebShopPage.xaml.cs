using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CallaVik.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class WebShopPage : ContentPage
    {
        /// <summary>
        /// Shows the page at url in the web view.
        /// </summary>
        public WebShopPage(string url)
        {
            InitializeComponent();
            webView.Source = url;
        }
    }
}
