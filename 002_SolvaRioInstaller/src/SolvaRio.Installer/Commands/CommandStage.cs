using System;
using System.ComponentModel;

namespace SolvaRio.Installer.Commands
{
    /// <summary>
    /// Stages of an installation, executed in this order (Configuring is skipped on a portable deployment)
    /// </summary>
    public enum CommandStage
    {
        /// <summary>
        /// Values follow declaration order starting at 0, so reordering the members changes the
        /// stage order.
        /// </summary>
        [Description("Preparing")]
        [UninstallStageName("Preparing")]
        Unknown = 0,

        [Description("Checking prerequisites")]
        [UninstallStageName("Checking prerequisites")]
        Prerequirements,

        /// <summary>
        /// While uninstalling, Download is shown under the same "Preparing" name as Unknown.
        /// </summary>
        [Description("Downloading")]
        [UninstallStageName("Preparing")]
        Download,

        [Description("Preparing installation")]
        [UninstallStageName("Preparing uninstallation")]
        Start,

        [Description("Installing files")]
        [UninstallStageName("Preparing files")]
        ContentAdd,

        [Description("Configuring")]
        [UninstallStageName("Removing configuration")]
        Configuring,

        [Description("Removing obsolete files")]
        [UninstallStageName("Removing files")]
        ContentDelete,

        [Description("Finishing")]
        [UninstallStageName("Finishing")]
        Finish,

        [Description("Cleaning the cache")]
        [UninstallStageName("Cleaning the cache")]
        CacheDelete
    }

    /// <summary>
    /// Name of a stage shown while a product is uninstalled
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class UninstallStageName : Attribute
    {
        /// <summary>
        /// Read from enum fields only, as AttributeUsage allows.
        /// </summary>
        public UninstallStageName(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }
}
