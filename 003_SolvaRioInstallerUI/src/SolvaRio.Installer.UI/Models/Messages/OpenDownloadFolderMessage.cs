/*
 * Internal message type with no data; sending it is the whole signal.
 */
namespace SolvaRio.Installer.UI.Models.Messages;

internal class OpenDownloadFolderMessage
{
}
