/*
 * Adds nothing to ObservableObject; subclasses use its SetProperty for change notification.
 */
using Xamarin.CommunityToolkit.ObjectModel;

namespace CallaVik.Templates
{
   public class TemplateModelBase : ObservableObject
   {
   }
}
