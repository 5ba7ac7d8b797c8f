using Xamarin.CommunityToolkit.ObjectModel;

namespace CallaVik.ViewModels
{
    /// <summary>
    /// InfoPage's binding context; the page binds nothing of it yet.
    /// </summary>
    public class InfoPageViewModel : ObservableObject
    {
    }
}
