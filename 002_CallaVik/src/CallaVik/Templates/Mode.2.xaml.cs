using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CallaVik.Templates
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Mode : ContentView
    {
        /// <summary>
        /// Switch bindings resolve via a ModeViewModel ancestor, not the inherited BindingContext.
        /// </summary>
        public Mode()
        {
            InitializeComponent();
        }
    }
}
