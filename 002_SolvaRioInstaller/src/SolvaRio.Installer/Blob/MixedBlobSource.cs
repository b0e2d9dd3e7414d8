using SolvaRio.Installer.Commands;
using SolvaRio.Installer.Model;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SolvaRio.Installer
{
    /// <summary>
    /// Offline products and blobs where they are present (<see cref="OfflineBlobSource"/>), the cloud otherwise (<see cref="CloudBlobSource"/>).
    /// </summary>
    public class MixedBlobSource : IBlobSource
    {
        readonly OfflineBlobSource _offlineBlobSource;
        readonly CloudBlobSource _cloudBlobSource;

        public MixedBlobSource(OfflineBlobSource offlineBlobSource, CloudBlobSource cloudBlobSource)
        {
            _offlineBlobSource = offlineBlobSource;
            _cloudBlobSource = cloudBlobSource;
        }

        public async Task<ProductRef> GetProductRefAsync(string productCode, string productVersion, string channel, CancellationToken ct)
        {
            // Offline products carry no channel: the product present beside the installer is taken as it is
            var productRef = await _offlineBlobSource.GetProductRefAsync(productCode, productVersion, null, ct);
            return productRef ?? await _cloudBlobSource.GetProductRefAsync(productCode, productVersion, channel, ct);
        }

        public Task<Product> GetProductAsync(ProductRef productRef, CancellationToken ct)
        {
            // Only the cloud source marks its refs with the uri they came from
            return ((ISourceInfo)productRef).SourceUri == null
                ? _offlineBlobSource.GetProductAsync(productRef, ct)
                : _cloudBlobSource.GetProductAsync(productRef, ct);
        }

        public async Task<List<ICommand>> CreateBlobDownloadCommandsAsync(Product product, IEnumerable<ICommand> commands, CancellationToken ct)
        {
            // The commands are materialised once, so the offline pass and the filter below work on
            // the same command objects.
            var commandList = commands.ToList();
            // The offline pass sets BlobPath for every blob file already on disk. Its returned
            // list is always empty and is dropped.
            await _offlineBlobSource.CreateBlobDownloadCommandsAsync(product, commandList, ct);

            // An offline product has no cloud address to download the missing blobs from
            if (((ISourceInfo)product).SourceUri == null)
                return new List<ICommand>();

            // Only blob commands that still have no path go to the cloud. Commands that are not
            // IBlobReference are left out here.
            var missing = commandList.Where(a => a is IBlobReference blobReference && blobReference.BlobPath == null).ToList();
            return await _cloudBlobSource.CreateBlobDownloadCommandsAsync(product, missing, ct);
        }
    }
}
