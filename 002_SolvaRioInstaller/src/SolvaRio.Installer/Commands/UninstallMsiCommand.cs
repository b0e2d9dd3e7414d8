/*
 * Removes every product related to an upgrade code: it asks Windows Installer for their product
 * codes and runs msiexec quietly for each. GetRelatedProducts calls MsiEnumRelatedProducts from
 * msi.dll index by index until it reports no more items. ExecuteAsync then calls
 * UninstallProductAsync for each code in turn; UninstallDesktopDeploymentCommand also uses that
 * method. The msiexec exit code decides the outcome: reboot codes only log a warning, and unlisted
 * codes throw InstallerException.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace SolvaRio.Installer.Commands
{
    /// <summary>
    /// Uninstalls the products of an earlier MSI installation found by their upgrade code (msiexec /x)
    /// </summary>
    public class UninstallMsiCommand : ICommand
    {
        /// <summary>
        /// Win32 result codes. The first two come back from the enumeration API; the others are
        /// msiexec process exit codes.
        /// </summary>
        private const uint ERROR_SUCCESS = 0;
        private const uint ERROR_NO_MORE_ITEMS = 259;
        private const int ERROR_UNKNOWN_PRODUCT = 1605;
        private const int ERROR_SUCCESS_REBOOT_INITIATED = 1641;
        private const int ERROR_SUCCESS_REBOOT_REQUIRED = 3010;

        private readonly ILogger<UninstallMsiCommand> _logger;
        private readonly InstallerDiagnostics<UninstallMsiCommand> _diag;

        public UninstallMsiCommand(ILogger<UninstallMsiCommand> logger, InstallerDiagnostics<UninstallMsiCommand>? diag = null)
        {
            _logger = logger;
            _diag = diag;
        }

        public string ProductName { get; set; } = default!;
        public string UpgradeCode { get; set; } = default!;

        public CommandStage Priority { get; } = CommandStage.Configuring;

        public async Task ExecuteAsync(CancellationToken ct)
        {
            using var activity = _diag?.CreateActivity(nameof(ExecuteAsync), nameof(ExecuteAsync))
                ?.AddTag("productName", ProductName)
                .AddTag("upgradeCode", UpgradeCode)
                .Start();

            // The whole product list is fetched before any uninstall starts. An upgrade code that
            // is not a GUID throws from Guid.Parse before anything is removed.
            foreach (var productCode in GetRelatedProducts(UpgradeCode))
            {
                _logger.LogInformation($"Uninstalling \"{ProductName}\" {productCode}");
                await UninstallProductAsync(productCode, _logger, ct);
            }
        }

        /// <summary>
        /// Uninstalls the MSI product quietly; a product that is no longer installed is not an error
        /// </summary>
        internal static async Task UninstallProductAsync(string productCode, ILogger logger, CancellationToken ct)
        {
            // /x uninstalls the product, /qn runs with no user interface and /norestart suppresses
            // an automatic reboot, leaving the restart exit codes to be reported.
            using var process = new Process
            {
                StartInfo =
                {
                    FileName = Path.Combine(Environment.SystemDirectory, "msiexec.exe"),
                    Arguments = $"/x {productCode} /qn /norestart",
                    UseShellExecute = false,
                    CreateNoWindow = true,
                }
            };
            process.Start();
            // Cancelling the token ends the wait, not the msiexec process itself.
            await process.WaitForExitAsync(ct);

            switch (process.ExitCode)
            {
                case 0:
                case ERROR_UNKNOWN_PRODUCT:
                    break;
                // These codes mean the removal succeeded but needs a restart, so only a warning is
                // logged and processing continues.
                case ERROR_SUCCESS_REBOOT_INITIATED:
                case ERROR_SUCCESS_REBOOT_REQUIRED:
                    logger.LogWarning($"Uninstallation of {productCode} requires a restart");
                    break;
                default:
                    throw new InstallerException($"Uninstallation of {productCode} failed, msiexec exit code {process.ExitCode}");
            }
        }

        private static List<string> GetRelatedProducts(string upgradeCode)
        {
            // The API is given the upgrade code in upper-case braced form. Guid.Parse throws
            // FormatException for text that is not a GUID.
            var code = Guid.Parse(upgradeCode).ToString("B").ToUpperInvariant();
            var products = new List<string>();
            // 39 characters hold a braced product code of 38 characters plus the terminating null
            // the API writes.
            var buffer = new StringBuilder(39);
            // The index counts up from 0. ERROR_NO_MORE_ITEMS ends the loop, and any other
            // non-success code aborts it with InstallerException.
            for (uint index = 0; ; index++)
            {
                buffer.Clear();
                var res = MsiEnumRelatedProducts(code, 0, index, buffer);
                if (res == ERROR_NO_MORE_ITEMS)
                    break;
                if (res != ERROR_SUCCESS)
                    throw new InstallerException($"Products of upgrade code {code} cannot be listed, error {res}");
                products.Add(buffer.ToString());
            }

            return products;
        }

        [DllImport("msi.dll", EntryPoint = "MsiEnumRelatedProductsW", CharSet = CharSet.Unicode)]
        private static extern uint MsiEnumRelatedProducts(string lpUpgradeCode, uint dwReserved, uint iProductIndex, StringBuilder lpProductBuf);

        public override string ToString()
        {
            return $"Uninstall Msi {ProductName}";
        }
    }
}
