/*
 * Command of the Configuring stage that writes a subkey named after the product under the 64-bit
 * HKLM Uninstall key. It holds the product's name, version, install date and flags, plus the icon,
 * location and uninstall command when their paths are set.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace SolvaRio.Installer.Commands
{
    /// <summary>
    /// Registers the installed product in the Windows "Uninstall" key (Apps and Features); the installer is its uninstaller
    /// </summary>
    public class RegisterAppInstallationCommand : ICommand
    {
        internal const string UninstallKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

        private readonly InstallerDiagnostics<RegisterAppInstallationCommand> _diag;

        public RegisterAppInstallationCommand(InstallerDiagnostics<RegisterAppInstallationCommand>? diag = null)
        {
            _diag = diag;
        }

        public string ProductName { get; set; } = default!;
        public string? ProductVersion { get; set; }
        public string? EntryPointPath { get; set; }
        public string? InstallerPath { get; set; }

        public CommandStage Priority { get; } = CommandStage.Configuring;

        public Task ExecuteAsync(CancellationToken ct)
        {
            using var activity = _diag?.CreateActivity(nameof(ExecuteAsync), nameof(ExecuteAsync))
                ?.AddTag("productName", ProductName)
                .AddTag("productVersion", ProductVersion)
                .Start();

            // The 64-bit view keeps the key in the same place whether the process is 32-bit or
            // 64-bit.
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            // CreateSubKey opens an existing key or creates it, writable, so running again
            // overwrites the values of the same product.
            using var key = baseKey.CreateSubKey(UninstallKeyPath + "\\" + ProductName, true);

            key.SetValue("DisplayName", ProductName);
            key.SetValue("DisplayVersion", ProductVersion ?? string.Empty);
            // Written as yyyyMMdd with the invariant culture, so digits and calendar do not follow
            // the user's locale.
            key.SetValue("InstallDate", DateTime.Today.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
            // A DWORD 1 in NoModify and NoRepair leaves only removal offered for the product.
            key.SetValue("NoModify", 1, RegistryValueKind.DWord);
            key.SetValue("NoRepair", 1, RegistryValueKind.DWord);

            if (!string.IsNullOrEmpty(EntryPointPath))
            {
                key.SetValue("DisplayIcon", EntryPointPath);
                key.SetValue("InstallLocation", Path.GetDirectoryName(EntryPointPath) ?? string.Empty);
            }

            if (!string.IsNullOrEmpty(InstallerPath))
            {
                // Quoted so that a path with spaces is read as one program path.
                key.SetValue("UninstallString", "\"" + InstallerPath + "\"");
            }

            return Task.CompletedTask;
        }

        public override string ToString()
        {
            return $"Register App Installation {ProductName}";
        }
    }
}
