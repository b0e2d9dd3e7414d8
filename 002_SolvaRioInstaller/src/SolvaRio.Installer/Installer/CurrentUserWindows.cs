/*
 * Reports whether the process runs as a Windows administrator; portable deployments always count
 * as elevated.
 */
using System.Security.Principal;

namespace SolvaRio.Installer
{
    public class CurrentUserWindows : ICurrentUser
    {
        public bool PortableDeployment { get; set; }
        public bool IsElevated
        {
            get
            {
                // Returns before the Windows identity is queried, so portable mode needs no token
                // lookup.
                if(PortableDeployment) 
                    return true;

                using WindowsIdentity identity = WindowsIdentity.GetCurrent();
                WindowsPrincipal principal = new WindowsPrincipal(identity);
                return principal.IsInRole(WindowsBuiltInRole.Administrator);
            }
        }
    }
}
