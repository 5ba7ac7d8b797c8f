/*
 * Code-behind for a XAML-only view; the constructor only loads its XAML.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CallaVik.Templates
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Logo : ContentView
    {
        public Logo()
        {
            InitializeComponent();
        }
    }
}
