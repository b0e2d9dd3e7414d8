using SolvaRio.Installer.Commands;
using SolvaRio.Installer.Model;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace SolvaRio.Installer
{
    /// <summary>
    /// Source of products (refs and manifests) and of their blobs: the cloud, the offline folder or both.
    /// </summary>
    public interface IBlobSource
    {
        /// <summary>
        /// A null result means this source lacks the product; MixedBlobSource then falls back on
        /// the cloud.
        /// </summary>
        Task<ProductRef> GetProductRefAsync(string productCode, string productVersion, string channel = null, CancellationToken ct = default);

        /// <summary>
        /// Loads the full manifest that the ref points to.
        /// </summary>
        Task<Product> GetProductAsync(ProductRef productRef, CancellationToken ct = default);

        /// <summary>
        /// Points the blob references of <paramref name="commands"/> at their blob files
        /// and returns the commands that must fetch the blobs which are not there yet.
        /// </summary>
        Task<List<ICommand>> CreateBlobDownloadCommandsAsync(Product product, IEnumerable<ICommand> commands, CancellationToken ct);
    }
}
