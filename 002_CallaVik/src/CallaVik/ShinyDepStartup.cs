using Microsoft.Extensions.DependencyInjection;
using Shiny;
namespace CallaVik
{
    /// <summary>
    /// Startup type for Shiny; it adds no overrides, so no services are registered here.
    /// </summary>
    public class ShinyDepStartup : ShinyStartup
    {
    }
}
