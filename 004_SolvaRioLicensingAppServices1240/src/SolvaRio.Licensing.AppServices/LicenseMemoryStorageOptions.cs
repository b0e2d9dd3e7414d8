/*
 * Options pairing one license serial number with its client options.
 */
namespace SolvaRio.Licensing.AppServices
{
    using System;

    public class LicenseMemoryStorageOptions
    {
        public Guid SerialNumber { get; set; }

        public Client.LicenseClientOptions ClientOptions { get; set; }
    }
}
