/*
 * Carries a product's identity, version, description and icon fields as read from and written to
 * JSON.
 */
using System;
using System.Text.Json.Serialization;

namespace SolvaRio.Installer.Model;

public class ProductRef : ISourceInfo
{
	public string FormatVersion { get; set; } = null!;
	public string Code { get; set; } = null!;
	public Guid Guid { get; set; }
	public string Version { get; set; } = null!;
	public DateTime VersionDate { get; set; }
	public string Title { get; set; } = null!;
	public string Description { get; set; } = null!;
	public uint? ProductCodeForLicensing { get; set; }
	public string Uri { get; set; } = null!;

	private Uri? _sourceUri;

	/// <summary>
	/// An explicit interface member, so it is reachable only through ISourceInfo and is not part of
	/// the JSON.
	/// </summary>
	Uri? ISourceInfo.SourceUri { get { return _sourceUri; } set { _sourceUri = value; } }

	[JsonIgnore]
	public string? IconRelativePath { get; set; }

	public string? IconBase64Encoded { get; set; }
}
