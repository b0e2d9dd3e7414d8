/*
 * Registers a HardwareInfo singleton in the host's services. The fingerprint is a hash of the
 * machine identifier joined with the machine name.
 */
namespace SolvaRio.Licensing.Hardware;

using System.Security.Cryptography;
using System.Text;

public static class HardwareExtensions
{
    public static IHostBuilder ConfigureLicensingHardware( this IHostBuilder builder )
    {
        return builder.ConfigureServices( static ( HostBuilderContext hbc, IServiceCollection s ) =>
        {
            // The factory runs when the service is first resolved, so the registry or file reads
            // happen once per container.
            s.AddSingleton( static ( IServiceProvider k ) => GetHardwareInfo() );
        } );
    }

    // Отпечаток машины: SHA1 (20 байт, как их читает KeyReader) от идентификатора машины и её имени
    public static HardwareInfo GetHardwareInfo()
    {
        // On Windows the value comes from the MachineGuid registry value; elsewhere it is the
        // first existing machine-id file, trimmed. If nothing is found the identifier is null, the
        // source becomes "|NAME", and the fingerprint then depends only on the machine name.
        var machineId = OperatingSystem.IsWindows()
            ? Microsoft.Win32.Registry.GetValue( @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null ) as String
            : new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" }.Where( File.Exists ).Select( a => File.ReadAllText( a ).Trim() ).FirstOrDefault();

        var source = $"{machineId}|{Environment.MachineName}";
        // The same identifier and name always give the same bytes, which LicenseParser compares
        // with the key's fingerprints.
        return new HardwareInfo { Fingerprint = SHA1.HashData( Encoding.UTF8.GetBytes( source ) ) };
    }
}
