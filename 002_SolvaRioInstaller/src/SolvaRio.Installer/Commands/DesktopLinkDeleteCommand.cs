/*
 * Locates the shared-desktop shortcut that the base delete command removes, looking in an optional
 * subfolder.
 */
using System;
using System.IO;

namespace SolvaRio.Installer.Commands
{
    public class DesktopLinkDeleteCommand : LinkDeleteBaseCommand
    {
        public DesktopLinkDeleteCommand(InstallerDiagnostics<DesktopLinkDeleteCommand> diag) : base(diag)
        {
        }

        protected override Environment.SpecialFolder Folder => Environment.SpecialFolder.CommonDesktopDirectory;

        protected override string GetLinkPath()
        {
            var dir = Environment.GetFolderPath(Folder);
            if (!string.IsNullOrEmpty(LinkSubDirectory))
            {
                dir = Path.Combine(Environment.GetFolderPath(Folder), LinkSubDirectory);
            }

            // The backup-named link wins when it exists. With no BackupCaption, or no such file,
            // the path falls back to the Caption name, covering both names the add command can
            // choose.
            var linkPath = Path.Combine(dir, BackupCaption + ".lnk");
            if (!File.Exists(linkPath) || string.IsNullOrEmpty(BackupCaption))
            {
                linkPath = Path.Combine(dir, Caption + ".lnk");
            }

            return linkPath;
        }

        public override string ToString()
        {
            return $"DesktopLink Delete {LinkPath}";
        }
    }
}
