/*
 * Requests motion access asynchronously and GPS access synchronously, and each returns the
 * resulting Shiny AccessState.
 */
using System.Threading.Tasks;
using Shiny;

namespace CallaVik.Interfaces
{
    public interface IPermissionRequestHelper
    {
        Task<AccessState> RequestMotionAccess(bool onlyState = false);

        AccessState RequestGPSAccess(bool requestAlwaysAuthorization = false);
    }
}
