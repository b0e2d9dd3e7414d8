/*
 * Finds earlier installations in the Uninstall registry keys and removes each one. FindEntries
 * scans the 64-bit and 32-bit machine views and the current user's key. It matches bundles by
 * upgrade code and Windows Installer entries by display name, collecting the key name, display
 * name, installer flag and uninstall command. ExecuteAsync then works through them in collected
 * order. Windows Installer entries go through UninstallMsiCommand.UninstallProductAsync; the
 * others have their registered command line split and run through ExecuteCommand.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace SolvaRio.Installer.Commands
{
    /// <summary>
    /// Uninstalls an earlier setup (bootstrapper bundle or MSI package) registered under the Windows "Uninstall" key:
    /// the bundles whose BundleUpgradeCode holds <see cref="UpgradeCode"/> and the MSI packages whose DisplayName is <see cref="ProductName"/>
    /// </summary>
    public class UninstallDesktopDeploymentCommand : ICommand
    {
        private readonly ILogger<UninstallDesktopDeploymentCommand> _logger;
        private readonly InstallerDiagnostics<UninstallDesktopDeploymentCommand> _diag;

        public UninstallDesktopDeploymentCommand(ILogger<UninstallDesktopDeploymentCommand> logger, InstallerDiagnostics<UninstallDesktopDeploymentCommand>? diag = null)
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

            // Entries run one after another. If an uninstall throws, the later entries are not
            // attempted.
            foreach (var entry in FindEntries())
            {
                _logger.LogInformation($"Uninstalling \"{entry.DisplayName}\" {entry.KeyName}");

                if (entry.WindowsInstaller)
                {
                    // For these entries the registry key name is the product code, since
                    // FindEntries checked that it parses as a GUID, so msiexec is run for it
                    // directly.
                    await UninstallMsiCommand.UninstallProductAsync(entry.KeyName, _logger, ct);
                    continue;
                }

                // UninstallCommand is non-null here because FindEntries drops non-installer
                // entries that have no command.
                var (fileName, arguments) = SplitCommandLine(entry.UninstallCommand!);
                await new ExecuteCommand { Executable = fileName, Arguments = arguments }.ExecuteAsync(ct);
            }
        }

        private List<(string KeyName, string? DisplayName, bool WindowsInstaller, string? UninstallCommand)> FindEntries()
        {
            // Normalized once. An upgrade code that does not parse gives null, which turns bundle
            // matching off, so only the display-name rule can match.
            var upgradeCode = Normalize(UpgradeCode);
            var result = new List<(string, string?, bool, string?)>();

            // A key name found in an earlier view wins, and later keys with the same name are
            // skipped. The 64-bit machine view comes first, then the 32-bit view, then the user
            // hive.
            foreach (var (hive, view) in new[]
                     {
                         (RegistryHive.LocalMachine, RegistryView.Registry64),
                         (RegistryHive.LocalMachine, RegistryView.Registry32),
                         (RegistryHive.CurrentUser, RegistryView.Default)
                     })
            {
                using var baseKey = RegistryKey.OpenBaseKey(hive, view);
                using var uninstall = baseKey.OpenSubKey(RegisterAppInstallationCommand.UninstallKeyPath);
                // A hive without the Uninstall key is simply skipped.
                if (uninstall == null)
                    continue;

                foreach (var keyName in uninstall.GetSubKeyNames())
                {
                    using var key = uninstall.OpenSubKey(keyName);
                    // Duplicates are detected by key name only, using case-sensitive ordinal
                    // comparison.
                    if (key == null || result.Any(a => a.Item1 == keyName))
                        continue;

                    var displayName = key.GetValue("DisplayName") as string;
                    // BundleUpgradeCode may be stored as a multi-string or a single string. Any
                    // other type, or no value, gives an empty list.
                    var bundleUpgradeCodes = key.GetValue("BundleUpgradeCode") switch
                    {
                        string[] codes => codes,
                        string code => new[] { code },
                        _ => Array.Empty<string>()
                    };

                    // An entry counts as Windows Installer only if WindowsInstaller is the DWORD 1
                    // and the key name parses as a GUID, so the name can be passed to msiexec as a
                    // product code.
                    var windowsInstaller = key.GetValue("WindowsInstaller") is int wi && wi == 1 && Guid.TryParse(keyName, out _);
                    // Bundles match when any of their codes equals the configured upgrade code
                    // after normalization, so differences in case and braces do not matter.
                    // Windows Installer entries match by case-insensitive DisplayName, and never
                    // when ProductName is empty.
                    var matches = (upgradeCode != null && bundleUpgradeCodes.Any(a => Normalize(a) == upgradeCode)) ||
                                  (windowsInstaller && !string.IsNullOrEmpty(ProductName) && string.Equals(displayName, ProductName, StringComparison.OrdinalIgnoreCase));
                    if (!matches)
                        continue;

                    // QuietUninstallString is preferred over UninstallString. A non-installer
                    // entry with neither is skipped, since there is nothing to run.
                    var command = key.GetValue("QuietUninstallString") as string ?? key.GetValue("UninstallString") as string;
                    if (!windowsInstaller && string.IsNullOrWhiteSpace(command))
                        continue;

                    result.Add((keyName, displayName, windowsInstaller, command));
                }
            }

            return result;
        }

        /// <summary>
        /// Converts any parseable GUID text to upper-case braced form. For example,
        /// 1b4e28ba-2fa1-11d2-883f-0016d3cca427 becomes {1B4E28BA-2FA1-11D2-883F-0016D3CCA427}.
        /// Anything else gives null.
        /// </summary>
        private static string? Normalize(string? code) =>
            Guid.TryParse(code, out var guid) ? guid.ToString("B").ToUpperInvariant() : null;

        /// <summary>
        /// Example: "setup.exe" /uninstall /quiet gives the file setup.exe and the arguments
        /// /uninstall /quiet. An unclosed quote yields the whole text without quotes and no
        /// arguments. An unquoted line is split at its first space.
        /// </summary>
        private static (string FileName, string Arguments) SplitCommandLine(string commandLine)
        {
            commandLine = commandLine.Trim();
            if (commandLine.StartsWith('"'))
            {
                var end = commandLine.IndexOf('"', 1);
                return end < 0
                    ? (commandLine.Trim('"'), string.Empty)
                    : (commandLine.Substring(1, end - 1), commandLine.Substring(end + 1).Trim());
            }

            var space = commandLine.IndexOf(' ');
            return space < 0 ? (commandLine, string.Empty) : (commandLine.Substring(0, space), commandLine.Substring(space + 1).Trim());
        }

        public override string ToString()
        {
            return $"Uninstall Desktop Deployment {ProductName}";
        }
    }
}
