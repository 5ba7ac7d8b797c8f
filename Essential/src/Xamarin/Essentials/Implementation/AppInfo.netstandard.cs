/*
 * Provides a public class with no state or behavior beyond its empty parameterless constructor.
 */
namespace Xamarin.Essentials.Implementation
{
    public class AppInfoImplementation
    {
        public AppInfoImplementation() { }
    }
}
