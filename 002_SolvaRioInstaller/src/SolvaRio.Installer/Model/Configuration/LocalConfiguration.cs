using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using SolvaRio.Installer.Commands;

namespace SolvaRio.Installer.Model.Configuration;

/// <summary>
/// State of the installer on this machine: installed products, operations in progress, feeds and known products.
/// Bound from the configuration, whose sources include the file at <see cref="Path"/>; stored back into that file.
/// </summary>
public class LocalConfiguration
{
	public static string Path { get; internal set; } = System.IO.Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
		"DalviVia.net", "Installer",
		"localsettings.json");

	private static readonly JsonSerializerOptions _jsonOptions = new()
	{
		WriteIndented = true,
		DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
		Converters = { new JsonStringEnumConverter() }
	};

	public List<Product>? InstalledProducts { get; set; }
	public Dictionary<string, Operation> CurrentOperations { get; set; } = new();
	public List<Feed>? Feeds { get; set; }
	public List<string>? AvailableProducts { get; set; }

	/// <summary>
	/// Writes this configuration to <see cref="Path"/> in the shape the configuration binding reads back.
	/// </summary>
	public void StoreLocalConfiguration()
	{
		System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
		System.IO.File.WriteAllText(Path, JsonSerializer.Serialize(this, _jsonOptions));
	}

	public class Product
	{
		public string? Code { get; set; }
		public uint? ProductCodeForLicensing { get; set; }
		public string? Version { get; set; }
		public string? Channel { get; set; }
		public string? Installed { get; set; }
		public Dictionary<string, string>? Properties { get; set; }
		public Dictionary<string, bool>? Modules { get; set; }
		public string? Manifest { get; set; }
	}

	public class Operation
	{
		public string? Channel { get; set; }
		public string? Version { get; set; }
		public ProcessType OperationType { get; set; }
		public CommandStage Stage { get; set; }
		public HandlerOptions? Options { get; set; }
	}

	public class Feed
	{
		public string Code { get; set; } = null!;
		public string? Uri { get; set; }
	}
}
