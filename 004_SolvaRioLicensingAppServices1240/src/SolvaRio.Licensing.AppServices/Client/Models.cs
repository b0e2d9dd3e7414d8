/*
 * Request and response shapes for fetching a license. The request names a serial number, the
 * products and hardware to license, and optional domain, bundle and package identifiers. The
 * response carries a per-product status map plus the license bytes.
 */
namespace SolvaRio.Licensing.AppServices.Client;

public class GetLicenseRequest
{
    public Guid SerialNumber { get; set; }

    public IReadOnlyList<Product> Products { get; set; } = null!;

    public IReadOnlyList<HardwareInfo> Hardware { get; set; } = null!;

    public String? Domain { get; set; }

    public String? BundleId { get; set; }

    public String? PackageId { get; set; }

    public class Product
    {
        public Product() {}

        /// <summary>
        /// The parameterless constructor leaves every property null, while this one fills all
        /// three.
        /// </summary>
        public Product( uint? code, String version, DateTime? issueDate )
        {
            this.Code = code;
            this.ProductVersion = version;
            this.ProductIssueDate = issueDate;
        }

        public uint? Code { get; set; }

        public String? ProductVersion { get; set; }

        public DateTime? ProductIssueDate { get; set; }
    }
}

public class GetLicenseResponse
{
    public Dictionary<uint, LicenseStatus>? ProductsLicenseStatus { get; set; }

    public byte[]? License { get; set; }
}
