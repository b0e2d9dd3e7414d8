namespace SolvaRio.Installer
{
    /// <summary>
    /// Where the controller takes products and blobs from (see <see cref="BaseInstallerController"/>).
    /// </summary>
    public enum ControllerMode
    {
        Cloud,
        Offline,
        Mixed,
    }
}
