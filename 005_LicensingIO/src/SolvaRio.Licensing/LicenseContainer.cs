/*
 * Data types that travel with licenses: the container with raw key bytes and display details, the
 * machine fingerprint, and the product instance that LicenseParser checks a key against.
 */
using System;

namespace SolvaRio.Licensing;

// Лицензия, как её выдаёт сервер лицензий и хранит хранилище: подписанный ключ и сведения о нём.
public class LicenseContainer
{
    public Guid? SerialNumber { get; set; }

    /// <summary>
    /// Null or empty data makes LicenseParser report WrongFormat.
    /// </summary>
    public byte[]? Data { get; set; }

    public string? ExpirationDate { get; set; }

    public string? LicenseModel { get; set; }

    public string? LicenseeName { get; set; }

    public string? LicenseeCode { get; set; }

    public string? Info { get; set; }
}

public class HardwareInfo
{
    public byte[] Fingerprint { get; set; } = Array.Empty<byte>();
}

public class ProductInstanceDescriptor
{
    /// <summary>
    /// A null code makes LicenseParser check only hardware.
    /// </summary>
    public uint? ProductCode { get; set; }

    public Version? ProductVersion { get; set; }

    public DateTime? ProductIssueDate { get; set; }

    public string? Domain { get; set; }

    public HardwareInfo? Hardware { get; set; }
}
