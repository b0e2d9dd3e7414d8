/*
 * License validity for display: valid, expiring soon or expired.
 */
namespace SolvaRio.Installer.UI.Models;

public enum LicenseStatus
{
    LicenseValid,
    LicenseExpiring,
    LicenseExpired
}
