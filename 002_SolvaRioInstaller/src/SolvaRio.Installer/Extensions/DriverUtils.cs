/*
 * Queries WMI's signed-driver list and reports whether a driver for a device whose ID starts with
 * the given prefix is installed at or above a minimum version.
 */
using System;
using System.Management;

namespace SolvaRio.Installer
{
    public static class DriverUtils
    {
        public static bool IsDriverInstalled(string expectedDeviceId, string minimalVersion)
        {
            Version minimalVersionParsed = new Version(minimalVersion);

            using (var searcher = new ManagementObjectSearcher("select DeviceID, DriverVersion from Win32_PnPSignedDriver"))
            using (var drivers = searcher.Get())
                foreach (var obj in drivers)
                using (obj)
                {
                    var deviceId = (string?)obj.Properties["DeviceID"]?.Value;
                    // Returns on the first matching DeviceID, so later matches are never examined;
                    // Version compares numerically, so 10.0.2 >= 9.5 holds.
                    if(deviceId!.StartsWith(expectedDeviceId))
                    {
                        var driverVersion = (string?)obj.Properties["DriverVersion"]?.Value;
                        return new Version(driverVersion!) >= minimalVersionParsed;
                    }
                }

            return false;
        }
    }
}
