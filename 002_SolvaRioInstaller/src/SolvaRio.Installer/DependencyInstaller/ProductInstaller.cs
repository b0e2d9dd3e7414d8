using System.Text.Json;
using Microsoft.Win32;

using SolvaRio.Diagnostics;
using SolvaRio.DepsAnalyzer;
using SolvaRio.Extensions;
using SolvaRio.Installer.Commands;
using SolvaRio.Installer.Json;
using SolvaRio.Installer.Model;
using SolvaRio.Licensing.AppServices;

namespace SolvaRio.Installer;

/// <summary>
/// Builds the command list for each kind of feature. Only the content override reads the file
/// system, to decide which files to delete or skip.
/// </summary>
public class ProductInstaller : ProductHandler
{
	public ProductInstaller(IServiceProvider serviceProvider,
							ILogger<ProductInstaller> logger,
							ICurrentUser currentUser,
							Product product,
							HandlerOptions options,
							LocalConfiguration localConfiguration,
							InstallerDiagnostics<ProductInstaller>? diag = default) : base(serviceProvider, logger, currentUser, product, options, localConfiguration, diag)
	{
	}

	/// <summary>
	/// Создает список команд, необходимых для установки или обновления модуля <paramref name="module"/> функции <paramref name="feature"/>
	/// </summary>
	/// <param name="module"> Устанавливаемый модуль </param>
	/// <param name="modules"> Другие модули (необходимы для определения файлов, которые могут быть удалены из директорий, которые &amp;quot;наследуются&amp;quot; из основного продукта) </param>
	/// <param name="feature"> Группа файлов, которые необходимо установить </param>
	/// <param name="ct"> Токен отмены </param>
	/// <returns></returns>
	protected override Task<List<ICommand>> GetCommandsAsync(Module module, List<Module> modules, ContentFeature feature, CancellationToken ct)
	{
		var commands = new List<ICommand>();

		// Files of other modules are collected so that, in a directory shared with another module,
		// they are neither counted as extras nor deleted.
		var otherModules = modules.Where(x => x != module).ToList();
		var otherFiles = new List<string>();
		foreach(var otherModule in otherModules)
			foreach(var otherDirectory in otherModule.Directories)
				otherFiles.AddRange(otherDirectory.Files.Select(x => GetFilePath(otherModule, otherDirectory, x)));

		foreach(var dir in module.Directories)
		{
			var di = new DirectoryInfo(GetDirectoryPath(module, dir));

			// This is a copy because matched entries are removed below. Whatever remains is
			// unpacked.
			var productFiles = dir.Files.ToList(); // Файлы продукта

			// On first install the directory does not exist, so every product file is unpacked and
			// nothing is deleted.
			if(di.Exists) // Если существует директория, то требуется удалить файлы, которых нет в списке продуктовых файлов (удаление лишних файлов)
			{
				// A KeepFilesOnUpdate feature on this directory keeps every extra file.
				// KeepFileOnUpdate keeps single relative paths.
				var keepOnUpdate    = module.Features.OfType<KeepFilesOnUpdateFeature>().Any(a => a.Directory == dir);
				var keepOnUpdateRel = module.Features.OfType<KeepFileOnUpdateFeature>().Where(a => a.Directory == dir).Select(a => a.RelPath).ToList();

				// Other modules' files are matched to FileInfo.FullName by exact string
				// comparison, so GetFilePath must yield full paths in the same form.
				foreach(var localFileInfo in di.EnumerateFiles("*", SearchOption.AllDirectories).Where(x => !otherFiles.Contains(x.FullName)))
				{
					// The search is recursive, so nested files are compared by their path relative
					// to the directory root, e.g. "bin\a.dll".
					var localFile     = (localFileInfo, Path.GetRelativePath(di.FullName, localFileInfo.FullName));
					var productFileId = productFiles.FindIndex(a => a.RelPath.IsEqualRelPath(localFile.Item2));
					if(productFileId == -1) // Файл, отсутствующий в продукте
					{
						// The per-file keep list is matched by exact string equality on the
						// relative path.
						if(!keepOnUpdate && !keepOnUpdateRel.Contains(localFile.Item2))
							commands.Add(ServiceProvider.CreateInstance<FileDeleteCommand>().Init(di.FullName, localFile.localFileInfo.FullName));
					}
					else
					{
						// Вычеркиваем существующие в продукте файлы
						var productFile = productFiles[productFileId];
						// A file is skipped only when both length and SHA-1 match. A file that is
						// present but differs stays in the list and is unpacked over the old one.
						if(productFile.Length == localFile.localFileInfo.Length && productFile.Hash == localFile.localFileInfo.GetSHA1String())
							productFiles.RemoveAt(productFileId);
					}
				}
			}

			// Для оставшихся в списке файлов требуется выполнить установку
			foreach(var productFile in productFiles)
				commands.Add(ServiceProvider.CreateInstance<BlobUnpackCommand>().Init(productFile, GetFilePath(module, dir, productFile)));
		}

		// The work is synchronous, so the result is wrapped in a completed task.
		return Task.FromResult(commands);
	}

	/// <summary>
	/// Создает список команд, необходимых для полного удаления ресурсов модуля <paramref name="module"/> функции <paramref name="feature"/>
	/// </summary>
	/// <param name="module"> Удаляемый модуль </param>
	/// <param name="feature"> Группа файлов, которые необходимо удалить </param>
	/// <param name="ct"> Токен отмены </param>
	/// <returns></returns>
	protected override Task<List<ICommand>> GetCommandsAsync(Module module, ProcessingFeature feature, CancellationToken ct)
	{
		var commands = new List<ICommand>();

		foreach(var dir in module.Directories)
		{
			var di = new DirectoryInfo(GetDirectoryPath(module, dir));

			foreach(var productFile in dir.Files.ToList())
			{
				commands.Add(ServiceProvider.CreateInstance<BlobUnpackCommand>().Init(productFile, GetFilePath(module, dir, productFile)));
			}

			// Directory removal is queued after the per-file commands for the same directory.
			commands.Add(ServiceProvider.CreateInstance<DirectoryRemoveCommand>().Init(di.FullName));
		}

		return Task.FromResult(commands);
	}

	/// <summary>
	/// Создает список команд, необходимых для создания ярлыка на рабочем столе для модуля <paramref name="module"/> функции <paramref name="feature"/>
	/// </summary>
	/// <param name="module"> Модуль приложения, с которым связан данный ярлык на рабочем столе </param>
	/// <param name="feature"> Описание ярлыка на рабочем столе </param>
	/// <param name="ct"> Токен отмены </param>
	/// <returns></returns>
	protected override Task<List<ICommand>> GetCommandsAsync(Module module, DesktopLinkFeature feature, CancellationToken ct)
	{
		var commands = new List<ICommand>();

		var dlc = ServiceProvider.CreateInstance<DesktopLinkAddCommand>();
		// Text fields are interpolated with module values. ExePath is resolved from the feature's
		// directory and file instead.
		dlc.Caption = InterpolateString(module, feature.Caption);
		dlc.BackupCaption = InterpolateString(module, feature.BackupCaption);
		dlc.LinkSubDirectory = InterpolateString(module, feature.LinkSubDirectory);
		dlc.Description = InterpolateString(module, feature.Description);
		dlc.WorkingDirectory = InterpolateString(module, feature.WorkingDirectory);
		dlc.Arguments = InterpolateString(module, feature.Arguments);
		dlc.ForceCreate = feature.ForceCreate;
		dlc.ExePath = GetFilePath(module, feature.Directory, feature.File);

		commands.Add(dlc);

		return Task.FromResult(commands);
	}

	/// <summary>
	/// Создает список команд, необходимых для создания ярлыка в локальном меню для модуля <paramref name="module"/> функции <paramref name="feature"/>
	/// </summary>
	/// <param name="module"> Модуль приложения, с которым связан данный ярлык в локальном меню </param>
	/// <param name="feature"> Описание ярлыка в локальном меню </param>
	/// <param name="ct"> Токен отмены </param>
	/// <returns></returns>
	protected override Task<List<ICommand>> GetCommandsAsync(Module module, StartMenuLinkFeature feature, CancellationToken ct)
	{
		var commands = new List<ICommand>();

		// Same field mapping as the desktop link, applied to the start menu command.
		var smc = ServiceProvider.CreateInstance<StartMenuLinkAddCommand>();
		smc.Caption = InterpolateString(module, feature.Caption);
		smc.BackupCaption = InterpolateString(module, feature.BackupCaption);
		smc.LinkSubDirectory = InterpolateString(module, feature.LinkSubDirectory);
		smc.Description = InterpolateString(module, feature.Description);
		smc.WorkingDirectory = InterpolateString(module, feature.WorkingDirectory);
		smc.Arguments = InterpolateString(module, feature.Arguments);
		smc.ForceCreate = feature.ForceCreate;
		smc.ExePath = GetFilePath(module, feature.Directory, feature.File);

		commands.Add(smc);

		return Task.FromResult(commands);
	}

	/// <summary>
	/// Создает список команд, необходимых для установки службы Windows для модуля <paramref name="module"/> функции <paramref name="feature"/>
	/// </summary>
	/// <param name="module"> Модуль, с которым связана данная служба </param>
	/// <param name="feature"> Описание службы </param>
	/// <param name="ct"> Токен отмены </param>
	/// <returns></returns>
	protected override Task<List<ICommand>> GetCommandsAsync(Module module, ServiceFeature feature, CancellationToken ct)
	{
		// Stop, install and start run in this order, so a running service is stopped before its
		// registration is replaced and is started again afterwards.
		var addCommands = new List<ICommand>
		{
			ServiceProvider.CreateInstance<ServiceStopCommand>().Init(feature.Caption)
		};

		var installCommand = ServiceProvider.CreateInstance<ServiceInstallCommand>();
		// Caption is the service name for all three commands. It must stay the same across
		// versions for the stop command to find the existing service.
		installCommand.ServiceName = feature.Caption;
		installCommand.Description = feature.Description;
		installCommand.ExePath = GetFilePath(module, feature.Directory, feature.File);
		installCommand.DefaultRecovery = feature.DefaultRecovery;
		addCommands.Add(installCommand);

		addCommands.Add(ServiceProvider.CreateInstance<ServiceStartCommand>().Init(feature.Caption));

		return Task.FromResult(addCommands);
	}

	/// <summary>
	/// Создает список команд, необходимых для запуска из установщика исполняемого файла для модуля <paramref name="module"/> функции <paramref name="feature"/>
	/// </summary>
	/// <param name="module"> Устанавливаемый модуль, с которым связан данный запускаемый файл </param>
	/// <param name="feature"> Описание запускаемого файла </param>
	/// <param name="ct"> Токен отмены </param>
	/// <returns></returns>
	protected override Task<List<ICommand>> GetCommandsAsync(Module module, RunOnInstallFeature feature, CancellationToken ct)
	{
		var commands = new List<ICommand>();

		// Arguments are passed without interpolation, unlike the arguments of links.
		var exe = new ExecuteCommand(null)
		{
			Executable = GetFilePath(module, feature.Directory, feature.File),
			Arguments  = feature.Arguments,
		};

		commands.Add(exe);

		return Task.FromResult(commands);
	}

	/// <summary>
	/// Создает список команд, необходимых для деинсталляции ранее установленной компоненты из MSI-пакета
	/// </summary>
	/// <param name="module"> Модуль приложения </param>
	/// <param name="feature"> Описание устанавливаемого исполняемого файла </param>
	/// <param name="ct"> Токен отмены </param>
	/// <returns></returns>
	protected override Task<List<ICommand>> GetCommandsAsync(Module module, UninstallMsiFeature feature, CancellationToken ct)
	{
		var commands = new List<ICommand>();

		var exe = ServiceProvider.CreateInstance<UninstallMsiCommand>();
		exe.ProductName  = feature.ProductName;
		exe.UpgradeCode = feature.UpgradeCode;

		commands.Add(exe);

		return Task.FromResult(commands);
	}

	/// <summary>
	/// Создает список команд, необходимых для деинсталляции ранее установленного MSI-пакета
	/// </summary>
	/// <param name="module"> Модуль приложения </param>
	/// <param name="feature"> Описание устанавливаемого исполняемого файла </param>
	/// <param name="ct"> Токен отмены </param>
	/// <returns></returns>
	protected override Task<List<ICommand>> GetCommandsAsync(Module module, UninstallDesktopDeploymentFeature feature, CancellationToken ct)
	{
		var commands = new List<ICommand>();

		var exe = ServiceProvider.CreateInstance<UninstallDesktopDeploymentCommand>();
		exe.ProductName = feature.ProductName;
		exe.UpgradeCode = feature.UpgradeCode;

		commands.Add(exe);

		return Task.FromResult(commands);
	}

	/// <summary>
	/// Создает список команд, необходимых для настройки разрешений для модуля <paramref name="module"/> функции <paramref name="feature"/>
	/// </summary>
	/// <param name="module"> Модуль приложения </param>
	/// <param name="feature"> Настройки ACL для директории </param>
	/// <param name="ct"> Токен отмены </param>
	/// <returns></returns>
	protected override Task<List<ICommand>> GetCommandsAsync(Module module, GrantFolderPermissionsFeature feature, CancellationToken ct)
	{
		var commands = new List<ICommand>();

		var exe = ServiceProvider.CreateInstance<GrantFolderPermissionsCommand>();
		// Wraps the feature's directory in a temporary Directory so the same path resolution as
		// for module directories applies.
		exe.Directory = GetDirectoryPath(module, new Model.Directory { TargetPath = feature.Directory });

		commands.Add(exe);

		return Task.FromResult(commands);
	}

	/// <summary>
	/// Создает список команд, необходимых для телеметрической регистрации установки модуля
	/// </summary>
	/// <param name="module"> Модуль приложения </param>
	/// <param name="feature"> Описание регистрации факта установки </param>
	/// <param name="ct"> Токен отмены </param>
	/// <returns></returns>
	protected override Task<List<ICommand>> GetCommandsAsync(Module module, RegisterAppInstallationFeature feature, CancellationToken ct)
	{
		var commands = new List<ICommand>();

		var cmd = ServiceProvider.CreateInstance<RegisterAppInstallationCommand>();
		cmd.ProductName  = Product.Title;
		cmd.ProductVersion = Product.Version;
		cmd.EntryPointPath = InterpolateString(module, Product, Options, Product.ProductEntrypoint);

		// The installer path comes from the installed product with code "InstallerUI". When that
		// product is absent, the path is null.
		var ui = ServiceProvider.GetRequiredService<IOptions<LocalConfiguration>>().Value.InstalledProducts?.FirstOrDefault(a => a.Code == "InstallerUI");
		if (ui == null)
		{ 
			cmd.InstallerPath = null;
		}
		else
		{
			// The manifest is deserialized only to interpolate its entry point. The default module
			// and a fresh HandlerOptions are used because it is not part of this product.
			var prod = JsonProductSerializer.Deserialize(ui.Manifest);

			cmd.InstallerPath = InterpolateString(default, prod, new HandlerOptions(), prod.ProductEntrypoint);
		}


		commands.Add(cmd);

		return Task.FromResult(commands);
	}

	/// <summary>
	/// Создает команду, необходимую для удаления папки кеша
	/// </summary>
	/// <param name="ct"></param>
	/// <returns></returns>
	protected override Task<List<ICommand>> GetCacheDeleteCommandAsync(CancellationToken ct)
	{
		// Deletes only this product's cache path.
		return Task.FromResult(new List<ICommand> { ServiceProvider.CreateInstance<CacheDeleteCommand>().Init(Product.CachePath) });
	}
}
