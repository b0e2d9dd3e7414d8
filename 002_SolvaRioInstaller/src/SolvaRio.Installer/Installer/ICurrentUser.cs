namespace SolvaRio.Installer
{
    public interface ICurrentUser
    {
        /// <summary>
        /// The installer runs from a portable deployment: the Configuring stage is skipped and no elevation is needed.
        /// </summary>
        bool PortableDeployment { get; set; }

        /// <summary>
        /// ProductHandler.AssertPrivileges checks this before any stage runs; false fails the whole
        /// run.
        /// </summary>
        bool IsElevated { get; }
    }
}
