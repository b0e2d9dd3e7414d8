/*
 * Command of the Configuring stage that adds a full-control allow rule for the built-in Users
 * group to a directory's access control list.
 */
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace SolvaRio.Installer.Commands
{
    /// <summary>
    /// Gives the local Users group full control of the directory (inherited by its files and sub directories)
    /// </summary>
    public class GrantFolderPermissionsCommand : ICommand
    {
        private readonly InstallerDiagnostics<GrantFolderPermissionsCommand> _diag;

        /// <summary>
        /// Without diagnostics no activity is created, and ExecuteAsync works the same.
        /// </summary>
        public GrantFolderPermissionsCommand(InstallerDiagnostics<GrantFolderPermissionsCommand>? diag = null)
        {
            _diag = diag;
        }

        public string Directory { get; set; } = default!;

        public CommandStage Priority { get; } = CommandStage.Configuring;

        public Task ExecuteAsync(CancellationToken ct)
        {
            using var activity = _diag?.CreateActivity(nameof(ExecuteAsync), nameof(ExecuteAsync))
                ?.AddTag("path", Directory)
                .Start();

            var di = new DirectoryInfo(Directory);
            di.CreateUnattended();

            // Existing rules are kept: the new rule is added to the ACL read here, and the whole
            // ACL is written back.
            var security = di.GetAccessControl();
            // A well-known SID names the group whatever the system language; container and object
            // inheritance pass the rule on to all sub directories and files.
            security.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow));
            di.SetAccessControl(security);

            return Task.CompletedTask;
        }

        public override string ToString()
        {
            return $"Grant Folder Permissions {Directory}";
        }
    }
}
