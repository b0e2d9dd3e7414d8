/*
 * Console front end for license management, built on the storage, hardware info and renew client
 * from BaseLicenseController. Each operation echoes what it works on to standard output and checks
 * local storage before or after calling the license server. Failures become InstallerException
 * with a readable message, and cancellation is never wrapped. Adding by serial number asks the
 * server for a container for this machine's hardware; adding by file reads a JSON container.
 * Attaching may trigger a renewal, and renewals share TryRenewAsync, which logs and reports a
 * failure instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SolvaRio.Licensing;
using SolvaRio.Licensing.AppServices;
using SolvaRio.Licensing.AppServices.Client;
using SolvaRio.Licensing.Hardware;
using Microsoft.Extensions.Logging;

namespace SolvaRio.Installer
{
    /// <summary>
    /// Licenses of the console installer: printed to the console, errors thrown as <see cref="InstallerException"/>.
    /// </summary>
    public class LicenseController : BaseLicenseController
    {
        private readonly ILogger<LicenseController> _logger;

        public LicenseController(
            ILicenseStorage licenseStorage,
            HardwareInfo hardwareInfo,
            ILicenseRenewClient renewClient,
            IServiceProvider serviceProvider,
            ILogger<LicenseController> logger)
            : base(licenseStorage, hardwareInfo, renewClient, serviceProvider)
        {
            _logger = logger;
        }

        public override Task ViewAsync(CancellationToken ct)
        {
            // The fingerprint bytes are shown as Base64, the same form AttachAsync prints.
            Console.WriteLine($"Hardware ID: {Convert.ToBase64String(_hardwareInfo.Fingerprint)}");

            var licenses = _storage.GetAll(null);
            Console.WriteLine("Licenses:");
            // Columns are left-justified by negative alignment. The width of 36 fits a GUID serial
            // number in its default format; longer values are not cut and widen the row.
            Console.WriteLine($"  {"Serial number",-36} | {"Licensee",-30} | {"Model",-10} | {"Expiration",-12} | {"Renewed"}");
            if (licenses.Count == 0)
                Console.WriteLine($"  --empty list--");
            else foreach (var license in licenses)
                {
                    // A license without a container still gets a row, with --- in each container
                    // column, and --- also stands for a missing renewal time.
                    Console.WriteLine($"  {license.SerialNumber,-36} | {license.Container?.LicenseeName ?? "---",-30} | {license.Container?.LicenseModel ?? "---",-10} | {license.Container?.ExpirationDate ?? "---",-12} | {license.RenewedUtc?.ToString("yyyy-MM-dd HH:mm") ?? "---"}");
                }

            return Task.CompletedTask;
        }

        public override async Task AddAsync(Guid serialNumber, CancellationToken ct)
        {
            Console.WriteLine($"License: {serialNumber}");

            // The duplicate check is done locally before any server call, so an existing serial
            // number fails without a network request.
            if (_storage.GetAll(null).Any(a => a.SerialNumber == serialNumber))
                throw new InstallerException($"License \"{serialNumber}\" already exists");

            LicenseContainer container;
            try
            {
                // The server is asked for a container for a single product instance that carries
                // this machine's hardware.
                container = await _renewClient.RenewAsync(serialNumber,
                    new List<ProductInstanceDescriptor> { new() { Hardware = _hardwareInfo } }, null, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Any failure except cancellation is logged with its exception and rethrown as
                // InstallerException carrying the original message. Cancellation propagates
                // unchanged.
                _logger.LogWarning(ex, $"Error adding license {serialNumber}");
                throw new InstallerException($"License \"{serialNumber}\" has not been added: {ex.Message}");
            }

            // A null container from the server also counts as not added.
            if (container == null)
                throw new InstallerException($"License \"{serialNumber}\" has not been added");

            _storage.Add(null, serialNumber, container, null);
            Console.WriteLine($"License added");
        }

        public override async Task AddAsync(FileInfo file, CancellationToken ct)
        {
            Console.WriteLine($"License file: {file.FullName}");

            // The file is read whole and deserialized with default JsonSerializer options. Invalid
            // JSON throws JsonException, which is not converted here, while the literal null gives
            // a null container that the next check rejects.
            var container = JsonSerializer.Deserialize<LicenseContainer>(await File.ReadAllTextAsync(file.FullName, ct));
            if (container?.SerialNumber == null)
                throw new InstallerException("Serial Number is null or empty");

            Console.WriteLine($"License: {container.SerialNumber}");

            // Here the duplicate check relies on the storage: a null result from Add is taken to
            // mean the serial number is already stored.
            if (_storage.Add(null, container.SerialNumber.Value, container, null) == null)
                throw new InstallerException($"License \"{container.SerialNumber}\" already exists");

            Console.WriteLine($"License added");
        }

        public override async Task AttachAsync(Guid serialNumber, CancellationToken ct)
        {
            Console.WriteLine($"License: {serialNumber}");
            Console.WriteLine($"Hardware ID: {Convert.ToBase64String(_hardwareInfo.Fingerprint)}");

            HardwareAttachStatus status;
            try
            {
                status = await _renewClient.AttachAsync(serialNumber, _hardwareInfo, null, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, $"Error attaching hardware to license {serialNumber}");
                throw new InstallerException($"The Hardware Fingerprint has not been attached: {ex.Message}");
            }

            // Attached renews the license right away, but only if it is already stored locally.
            // Pending just reports. Any other status is treated as a refusal and throws.
            switch (status)
            {
                case HardwareAttachStatus.Attached:
                    Console.WriteLine("The Hardware Fingerprint attached");
                    if (_storage.GetAll(null).Any(a => a.SerialNumber == serialNumber))
                        await RenewAsync(serialNumber, ct);
                    break;
                case HardwareAttachStatus.Pending:
                    Console.WriteLine("The Hardware Fingerprint added with pending status");
                    break;
                default:
                    throw new InstallerException("The License Server declined the Hardware Fingerprint");
            }
        }

        public override Task RemoveAsync(Guid serialNumber, CancellationToken ct)
        {
            Console.WriteLine($"License: {serialNumber}");

            // Existence is checked first, so a missing serial number raises InstallerException.
            if (!_storage.GetAll(null).Any(a => a.SerialNumber == serialNumber))
                throw new InstallerException($"License \"{serialNumber}\" could not be found");

            _storage.Remove(null, serialNumber);
            Console.WriteLine($"License removed");
            return Task.CompletedTask;
        }

        public override async Task RenewAllAsync(CancellationToken ct)
        {
            // An empty storage prints a notice and the method then ends without error, because the
            // loop does nothing.
            var licenses = _storage.GetAll(null);
            if (licenses.Count == 0) Console.WriteLine("Empty list");

            // Failures are counted instead of stopping the loop, so every license is tried.
            // Example: 3 stored with 1 failing gives "1 of 3 license(s) have not been renewed",
            // after the other two print Renewed.
            var failed = 0;
            foreach (var license in licenses)
            {
                // Written without a newline: the line is finished by " - Renewed" below or by the
                // error text from TryRenewAsync.
                Console.Write($"  {license.SerialNumber}");
                if (await TryRenewAsync(license, ct))
                    Console.WriteLine(" - Renewed");
                else
                    failed++;
            }

            if (failed > 0)
                throw new InstallerException($"{failed} of {licenses.Count} license(s) have not been renewed");
        }

        public override async Task RenewAsync(Guid serialNumber, CancellationToken ct)
        {
            // The stored item is looked up because the storage-item overload of RenewAsync, called
            // through TryRenewAsync, needs it.
            var license = _storage.GetAll(null).FirstOrDefault(a => a.SerialNumber == serialNumber);
            if (license == null)
                throw new InstallerException($"License \"{serialNumber}\" could not be found");

            Console.Write($"License: {serialNumber}");
            if (!await TryRenewAsync(license, ct))
                throw new InstallerException($"License \"{serialNumber}\" has not been renewed");
            Console.WriteLine(" - Renewed");
        }

        /// <summary>
        /// Wraps the storage-item RenewAsync overload and returns true on success. Any error except
        /// cancellation is logged as a warning, printed as the end of the current console line and
        /// returned as false. Cancellation still propagates.
        /// </summary>
        private async Task<bool> TryRenewAsync(ILicenseStorageItem license, CancellationToken ct)
        {
            try
            {
                await RenewAsync(license, ct);
                return true;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, $"Error renewing license {license.SerialNumber}");
                Console.WriteLine($" - Error: {ex.Message}");
                return false;
            }
        }
    }
}
