/*
 * Resolves which shortcut in the common Programs folder to delete, preferring the backup-caption
 * link when it exists. ToString shows the resolved LinkPath.
 */
using System;
using System.IO;

namespace SolvaRio.Installer.Commands
{
    public class StartMenuLinkDeleteCommand : LinkDeleteBaseCommand
    {
        public StartMenuLinkDeleteCommand(InstallerDiagnostics<StartMenuLinkDeleteCommand> diag) : base(diag)
        {
        }

        protected override Environment.SpecialFolder Folder => Environment.SpecialFolder.CommonPrograms;

        protected override string GetLinkPath()
        {
            var dir = Environment.GetFolderPath(Folder);
            if (!string.IsNullOrEmpty(LinkSubDirectory))
            {
                dir = Path.Combine(Environment.GetFolderPath(Folder), LinkSubDirectory);
            }

            // The backup name is tried first because the add command may have placed the shortcut
            // there. If that file is missing or BackupCaption is empty, the path falls back to
            // Caption.lnk.
            var linkPath = Path.Combine(dir, BackupCaption + ".lnk");
            if (!File.Exists(linkPath) || string.IsNullOrEmpty(BackupCaption))
            {
                linkPath = Path.Combine(dir, Caption + ".lnk");
            }

            return linkPath;
        }

        public override string ToString()
        {
            return $"StartMenuLink Delete {LinkPath}";
        }
    }
}
