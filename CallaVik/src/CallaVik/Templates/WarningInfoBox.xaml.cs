/*
 * Raises AcceptWarning when one tap handler fires, and terminates the app's own process when the
 * other fires.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CallaVik.Templates
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class WarningInfoBox : ContentView
	{
        public event EventHandler AcceptWarning;

        public WarningInfoBox()
		{
			InitializeComponent();
		}

		void TapGestureRecognizer_Tapped(object sender, System.EventArgs e)
		{
            // The null-conditional call skips raising the event when nothing is subscribed.
            AcceptWarning?.Invoke(this, EventArgs.Empty);
		}

        void TapGestureRecognizer_Tapped_1(object sender, System.EventArgs e)
		{
            // Kills the process at once, so no app lifecycle or cleanup code runs.
            System.Diagnostics.Process.GetCurrentProcess().Kill();
		}
	}
}
