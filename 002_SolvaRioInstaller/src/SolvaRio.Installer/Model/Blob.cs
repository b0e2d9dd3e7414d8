namespace SolvaRio.Installer.Model;

/// <summary>
/// Packed (zipped) file content as stored on the distribution server; keyed in <see cref="Product.Blobs"/> by the file hash
/// </summary>
public class Blob
{
	public string Hash { get; set; } = null!;
	public long Length { get; set; }
}
