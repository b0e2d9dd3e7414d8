/*
 * Holds the host builder that licensing setup extensions append to, and a plain settable summary
 * of one stored license.
 */
namespace SolvaRio.Licensing.AppServices;

public class LicensingConfiguration
{
    public LicensingConfiguration(IHostBuilder hostBuilder)
    {
        this.HostBuilder = hostBuilder;
    }

    public IHostBuilder HostBuilder { get; }
}

public class LicenseStorageBriefItem : ILicenseStorageBriefItem
{
    public Guid SerialNumber { get; set; }

    public DateTime? RenewedUtc { get; set; }

    public string? ExpirationDate { get; set; }

    public string? LicenseModel { get; set; }
}
