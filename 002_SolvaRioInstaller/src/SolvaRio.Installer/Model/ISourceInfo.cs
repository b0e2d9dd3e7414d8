using System;

namespace SolvaRio.Installer.Model;

public interface ISourceInfo
{
	/// <summary>
	/// Address the entity was read from; relative addresses (product.json, blobs) are resolved against it.
	/// </summary>
	Uri? SourceUri { get; set; }
}
