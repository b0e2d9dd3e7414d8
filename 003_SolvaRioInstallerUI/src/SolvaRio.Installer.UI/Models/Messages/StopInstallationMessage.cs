/*
 * Empty message type with no data, used purely as a signal by its type.
 */
namespace SolvaRio.Installer.UI.Models.Messages;

public class StopInstallationMessage {}
