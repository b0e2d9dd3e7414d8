using System.Text.Json;

namespace SolvaRio.DepsAnalyzer;

/// <summary>
/// Reads the packages of a project from the NuGet restore output (obj/project.assets.json)
/// </summary>
public static class ProjectAssetsJsonAnalyzer
{
	/// <summary>
	/// For each target framework of the project ("targets" of project.assets.json): the package
	/// <paramref name="dependencyName"/> (an empty list when the framework does not use it).
	/// </summary>
	public static Dictionary<string, List<Package>> ReadPackagesTree(FileInfo assetsJson, string dependencyName)
	{
		using var stream = assetsJson.OpenRead();
		using var document = JsonDocument.Parse(stream);
		var root = document.RootElement;

		var packageFolders = root.TryGetProperty("packageFolders", out var folders)
			? folders.EnumerateObject().Select(a => a.Name).ToList()
			: new List<string>();

		var libraries = root.GetProperty("libraries");
		var result = new Dictionary<string, List<Package>>();

		foreach (var target in root.GetProperty("targets").EnumerateObject())
		{
			var packages = new List<Package>();

			foreach (var entry in target.Value.EnumerateObject())
			{
				if (!entry.Value.TryGetProperty("type", out var type) || type.GetString() != "package")
					continue;

				var (name, version) = SplitKey(entry.Name);
				if (!string.Equals(name, dependencyName, StringComparison.OrdinalIgnoreCase))
					continue;

				var libraryPath = libraries.TryGetProperty(entry.Name, out var library) && library.TryGetProperty("path", out var path)
					? path.GetString()!
					: (name + "/" + version).ToLowerInvariant();
				packages.Add(new Package { ContentPath = GetContentPath(FindPackagePath(packageFolders, libraryPath), entry.Value) });
			}

			result[target.Name] = packages;
		}

		return result;
	}

	private static (string Name, string Version) SplitKey(string key)
	{
		var pos = key.IndexOf('/');
		return pos < 0 ? (key, string.Empty) : (key.Substring(0, pos), key.Substring(pos + 1));
	}

	private static string FindPackagePath(List<string> packageFolders, string libraryPath)
	{
		foreach (var folder in packageFolders)
		{
			var path = Path.GetFullPath(Path.Combine(folder, libraryPath));
			if (Directory.Exists(path))
				return path;
		}

		return Path.GetFullPath(Path.Combine(packageFolders.FirstOrDefault() ?? string.Empty, libraryPath));
	}

	/// <summary>
	/// The folder of the package's runtime assets (lib/&lt;framework&gt;), else of its content files, else the package folder
	/// </summary>
	private static string GetContentPath(string packagePath, JsonElement targetEntry)
	{
		foreach (var group in new[] { "runtime", "contentFiles" })
		{
			if (!targetEntry.TryGetProperty(group, out var assets))
				continue;

			var asset = assets.EnumerateObject()
				.Select(a => a.Name)
				.FirstOrDefault(a => !a.EndsWith("/_._", StringComparison.Ordinal));
			if (asset != null)
				return Path.GetFullPath(Path.Combine(packagePath, Path.GetDirectoryName(asset) ?? string.Empty));
		}

		return packagePath;
	}
}
