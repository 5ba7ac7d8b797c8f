/*
 * Code-behind for a XAML view that exposes its named BluetoothIcon element through a public
 * property.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CallaVik.Templates
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class BluetoothDeviceList : ContentView
    {
        public VisualElement BluetoothIconProp { get;  set; }

        public BluetoothDeviceList()
        {
            InitializeComponent();
            // This must come after InitializeComponent, which is what assigns the named XAML
            // field.
            BluetoothIconProp = BluetoothIcon;
        }
    }
}
