/*
 * A packed file: its relative path, length and hash. ResolveReferences looks up Blob by Hash in
 * the product's Blobs and leaves it unchanged when there is no match.
 */
using System.Text.Json.Serialization;

namespace SolvaRio.Installer.Model;

public class File
{
	public string RelPath { get; set; } = null!;
	public long Length { get; set; }
	public string Hash { get; set; } = null!;

	[JsonIgnore]
	public Blob? Blob { get; set; }

	public void ResolveReferences(Product product, Module module)
	{
		if (Hash != null && product.Blobs != null && product.Blobs.TryGetValue(Hash, out var blob))
		{
			Blob = blob;
		}
	}
}
