/*
 * Puts every blob of a product into the offline blob source and then records the product in the
 * offline product list. ExecuteAsync wraps ExecuteCoreAsync with start, finish and failure reports
 * to Progress. ExecuteCoreAsync first builds an ordered command list for each blob not yet valid
 * offline. That list holds an optional download into an intermediate folder, then a copy into the
 * offline path. It runs those commands in order and finally rewrites the product metadata.
 */
using SolvaRio.Extensions;
using SolvaRio.Installer.Commands;
using SolvaRio.Installer.Json;
using SolvaRio.Installer.Model;

namespace SolvaRio.Installer;

public class ProductMakeOffline
{
	readonly ILogger _logger;
	IProductHandlerProgress? _progress;
	public IServiceProvider ServiceProvider { get; }
	protected Product Product { get; }
	protected HandlerOptions Options { get; }

	public ProductMakeOffline(IServiceProvider serviceProvider,
							  ILogger logger,
							  Product product,
							  HandlerOptions options)
	{
		ServiceProvider = serviceProvider;
		_logger         = logger;
		Product         = product;
		Options         = options;
	}

	public IProductHandlerProgress Progress
	{
		// Assigning null installs a default progress that logs through _logger; the getter creates
		// that default lazily on first use.
		set => _progress = value ?? new BaseProductHandlerProgress(_logger);
		get => _progress ?? (_progress = new BaseProductHandlerProgress(_logger));
	}

	public async Task ExecuteAsync(CancellationToken ct)
	{
		await Progress.OnStartedAsync(Product, ct);
		try
		{
			await ExecuteCoreAsync(ct);
			await Progress.OnFinishedAsync(Product, ct);
		}
		catch(InstallerException ex)
		{
			_logger.LogWarning(ex, "Unexpected exception");
			await Progress.OnFailedAsync(Product, ex, ct);
			throw;
		}
	}

	async Task ExecuteCoreAsync(CancellationToken ct)
	{
		var offlineSource = ServiceProvider.GetRequiredService<OfflineBlobSource>();
		var cloudSource   = ServiceProvider.GetRequiredService<CloudBlobSource>();
		var cloudBlobSourceOptions = ServiceProvider.GetRequiredService<IOptions<CloudBlobSourceOptions>>();

		var commands = new List<(ICommand, long size)>();

		foreach(var blob in Product.Blobs)
		{
			// A blob already valid in the offline source needs neither download nor copy.
			if(offlineSource.ValidateBlob(Product, blob.Key, blob.Value)) // Blob Is Already Ok 
			{
				await Progress.OnInformationAsync($"  {blob.Key} - Present");
				continue;
			}

			await Progress.OnInformationAsync($"  {blob.Key} - Absent");

			var interPath           = Path.Combine(cloudBlobSourceOptions.Value.IntermediatePath, blob.Value.Hash);
			var interInfo           = new FileInfo(interPath);
			// The intermediate copy is keyed by the blob hash and reused only when its length and
			// SHA-1 both match; otherwise it is downloaded again first.
			if(!interInfo.Exists || interInfo.Length != blob.Value.Length || interInfo.GetSHA1String() != blob.Value.Hash) // Blob is missing or invalid in Intermediate Folder 
			{
				commands.Add((cloudSource.CreateBlobDownloadCommand(Product, blob.Key, blob.Value, interPath), 0));
			}

			commands.Add((ServiceProvider.CreateInstance<BlobCopyCommand>().Init(interPath, offlineSource.GetBlobPath(Product, blob.Key)), blob.Value.Length)); //Выполняем копирование blob в офлайн-кеш
		}

		await Progress.OnStageStartedAsync(Product, CommandStage.Download, commands.Count, ct);
		_logger.LogInformation($"Product {Product.Title} download started");
		for(var i = 0; i < commands.Count; i++)
		{
			var cmd = commands[i].Item1;
			await Progress.OnStageProgressAsync(Product, CommandStage.Download, commands.Count, i, cmd 
				, default
				, default
				, ct);
			if(cmd is IProgressViewer pv)
			{
				var executeTask = cmd.ExecuteAsync(ct);
				while(true)
				{
					// Polls every 3 seconds; awaiting the finished task rethrows any failure from
					// executeTask.
					var completedTask = await Task.WhenAny(executeTask, Task.Delay(TimeSpan.FromSeconds(3)));
					await completedTask;
					if(completedTask == executeTask)
						break;
					
					await Progress.OnStageProgressAsync(Product, CommandStage.Download, commands.Count, i, cmd
						, pv.Completed, pv.Total
						, ct);
				}
			}
			else
			{
				await cmd.ExecuteAsync(ct);
			}
		}

		// Выполняем просмотр метаинформации продукта и обновление глобального описания продуктов

		await offlineSource.SetProductAsync(Product, ct);
		var productRefs    = await offlineSource.GetProductRefsAsync(ct);
		// Removing the old entry with the same code keeps one entry per product code.
		productRefs.RemoveAll(a => a.Code == Product.Code);
		productRefs.Add(Product);
		await offlineSource.SetProductRefsAsync(productRefs, ct);
		_logger.LogInformation($"Product {Product.Title} download finished");
	}
}
