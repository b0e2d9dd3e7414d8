/*
 * Describes a whole product manifest, with its modules, string properties, blobs, entry point and
 * update policy, on top of the identity fields inherited from ProductRef.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace SolvaRio.Installer.Model;

public class Product : ProductRef
{
	public List<Module> Modules { get; set; } = null!;
	public Dictionary<string, string>? Properties { get; set; }
	public Dictionary<string, Blob>? Blobs { get; set; }
	public bool IsPublicProductEntrypoint { get; set; }
	public string? ProductEntrypoint { get; set; }
	public string? ProductEntrypointArguments { get; set; }
	public RequiredProduct? RequiredProduct { get; set; }
	public RunningProductUpdatePolicy ProductUpdatePolicy { get; set; }

	/// <summary>
	/// Both paths are computed on each read from Properties, with no module and default
	/// HandlerOptions, and they are not serialized. Reading them requires a non-null Properties map
	/// that holds the key.
	/// </summary>
	[JsonIgnore]
	public string TargetPath => ProductHandler.InterpolateString(null, this, new HandlerOptions(), Properties["targetPath"]);

	[JsonIgnore]
	public string? CachePath => ProductHandler.InterpolateString(null, this, new HandlerOptions(), Properties["installerTemp"]);

	public static Guid InstallerGuid = new(@"C2744ABA-F820-4F8F-8451-9978A33FDECB");
	public static Guid InstallerSelfUpdaterGuid = new(@"CF771877-4C92-44D7-9C4A-AC05C36ECD96");
	public static Guid InstallerUIGuid = new(@"59C0D864-C6A2-43CB-818F-772E4DDC8A4D");
}
