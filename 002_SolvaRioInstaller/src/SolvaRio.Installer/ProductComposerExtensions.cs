/*
 * Extension methods that build a product module holding one target directory, filled either from a
 * source folder, from a single file, or from a NuGet package's content. The content overloads nest
 * module, directory and files builders, running the optional callbacks before the files are added.
 * DependencyModule also moves ownership of shared files: after adding the package module, it
 * strips matching relative paths from every module already in the product.
 */
using SolvaRio.DepsAnalyzer;
using SolvaRio.Installer.Model;

namespace SolvaRio.Installer;

public static class ProductComposerExtensions
{
	public static ProductComposer.ProductBuilder ContentModule(this ProductComposer.ProductBuilder builder, string moduleCode, string targetPath, string sourcePath, Action<ProductComposer.FilesBuilder>? configureFiles = null, Action<ProductComposer.DirectoryBuilder>? configureDirectory = null, Action<ProductComposer.ModuleBuilder>? configureModule = null)
		=> builder.ContentModule(moduleCode, m =>
		{
			configureModule?.Invoke(m);
			m.Directory(targetPath, d =>
			{
				configureDirectory?.Invoke(d);
				// A null configureFiles becomes a no-op delegate, so Files always receives a
				// callback.
				d.Files(sourcePath, configureFiles ?? (_ => { }));
			});
		});

	public static ProductComposer.ProductBuilder ContentModule(this ProductComposer.ProductBuilder builder, string moduleCode, string targetPath, string sourcePath, string relPath, Action<ProductComposer.FileBuilder>? configureFile = null, Action<ProductComposer.DirectoryBuilder>? configureDirectory = null, Action<ProductComposer.ModuleBuilder>? configureModule = null)
		=> builder.ContentModule(moduleCode, m =>
		{
			configureModule?.Invoke(m);
			m.Directory(targetPath, d =>
			{
				configureDirectory?.Invoke(d);
				d.File(sourcePath, relPath, configureFile ?? (_ => { }));
			});
		});

	public static ProductComposer.ProductBuilder DependencyModule(this ProductComposer.ProductBuilder builder, string moduleCode, string dependencyName, string assetsJsonPath, string targetFramework, string targetPath, Action<ProductComposer.FilesBuilder>? configureFiles = null, Action<ProductComposer.DirectoryBuilder>? configureDirectory = null, Action<ProductComposer.ModuleBuilder>? configureModule = null)
	{
		var packagesTree = ProjectAssetsJsonAnalyzer.ReadPackagesTree(new FileInfo(assetsJsonPath), dependencyName);
		// Picks the dependency entry listed under targetFramework in the packages tree read from
		// the assets file.
		var dependency = packagesTree.SingleOrDefault(x => x.Key == targetFramework).Value.SingleOrDefault();
		// When no Package is found, the builder is returned unchanged and no module is added.
		if (dependency is not Package package)
			return builder;

		builder.ContentModule(moduleCode, m => { configureModule?.Invoke(m); m.Directory(targetPath, d => { configureDirectory?.Invoke(d); d.Files(package.ContentPath, configureFiles ?? (_ => { })); }); });
		var currentModule = builder.Product.Modules.First(x => x.Code == moduleCode);
		// Relative paths of every file across all directories of the new module.
		var currentModulePaths = currentModule.Directories.SelectMany(d => d.Files).Select(f => f.RelPath).ToList();

		// E.g. if an earlier module lists "lib/a.dll" and the package also supplies it, the
		// earlier module loses that entry; modules added later are not touched.
		foreach (var module in builder.Product.Modules.Where(x => x.Code != moduleCode))
			foreach (var directory in module.Directories)
				directory.Files.RemoveAll(x => currentModulePaths.Contains(x.RelPath));

		return builder;
	}
}
