/*
 * Code-behind for a content view whose layout comes from XAML compiled at build time.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CallaVik.Templates
{
    [XamlCompilation(XamlCompilationOptions.Compile)]

    public partial class InfoBox : ContentView
    {
        public InfoBox()
        {
            // Builds the children declared in the XAML; named elements stay null until this runs.
            InitializeComponent();
        }
    }
}
