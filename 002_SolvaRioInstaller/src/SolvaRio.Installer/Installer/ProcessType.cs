namespace SolvaRio.Installer
{
    /// <summary>
    /// The operation the installer performs on a product
    /// </summary>
    public enum ProcessType
    {
        Install,
        Update,
        Uninstall,
        MakeOffline
    }
}
