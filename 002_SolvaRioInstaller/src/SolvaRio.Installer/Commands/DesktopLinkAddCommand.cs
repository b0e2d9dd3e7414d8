/*
 * Chooses where a shortcut goes on the shared desktop for the base link command, optionally inside
 * a subfolder that is created when missing.
 */
using System;
using System.IO;
using Microsoft.Extensions.Logging;

namespace SolvaRio.Installer.Commands
{
    public class DesktopLinkAddCommand : LinkAddBaseCommand
    {
        public override CommandStage Priority { get; } = CommandStage.Configuring;

        public DesktopLinkAddCommand(InstallerDiagnostics<DesktopLinkAddCommand>? diag = null) : base(diag)
        {
        }

        protected override string GetLinkPath()
        {
            var dir = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
            if (!string.IsNullOrEmpty(LinkSubDirectory))
            {
                dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), LinkSubDirectory);
                if (!Directory.Exists(dir))
                {
                    DirectoryExt.CreateUnattended(new DirectoryInfo(dir));
                }
            }

            var linkPath = Path.Combine(dir, Caption + ".lnk");
            // Applies when a link with this caption exists and ForceCreate is off. If that link
            // already targets ExePath, the command marks itself Skipping. Otherwise, with a
            // BackupCaption set, the path switches to the backup name. Without one, the original
            // path is returned unchanged.
            if (File.Exists(linkPath) && !ForceCreate)
            {
                if (ShellLinkUtils.CheckTargetsSameAsLink(linkPath, ExePath))
                {
                    Skipping = true;
                }
                else if (!string.IsNullOrEmpty(BackupCaption))
                {
                    linkPath = Path.Combine(dir, BackupCaption + ".lnk");
                }
            }

            return linkPath;
        }

        public override string ToString()
        {
            return $"DesktopLink Add {LinkPath}" + (Skipping ? " skipping, already exists" : string.Empty);
        }
    }
}
