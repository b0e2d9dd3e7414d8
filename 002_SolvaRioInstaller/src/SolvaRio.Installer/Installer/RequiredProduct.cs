/*
 * Holds a product code and a product version as settable strings.
 */
namespace SolvaRio.Installer
{
    public class RequiredProduct
    {
        public string ProductCode { get; set; }

        public string ProductVersion { get; set; }
    }
}
