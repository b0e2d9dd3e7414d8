/*
 * License operations: viewing, adding by serial number or license file, attaching hardware,
 * renewing one or all, and removing.
 */
namespace SolvaRio.Installer;

public interface ILicenseController
{
    Task ViewAsync(CancellationToken ct);
    Task AddAsync(Guid serialNumber, CancellationToken ct);
    Task AddAsync(FileInfo file, CancellationToken ct);
    Task AttachAsync(Guid serialNumber, CancellationToken ct);
    Task RenewAsync(Guid serialNumber, CancellationToken ct);
    Task RenewAllAsync(CancellationToken ct);
    Task RemoveAsync(Guid serialNumber, CancellationToken ct);
}
