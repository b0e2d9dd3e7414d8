/*
 * Internal message payload carrying only a product code string, with no other data.
 */
namespace SolvaRio.Installer.UI.Models.Messages;

internal class DownloadButtonClickMessage
{
    public string ProductCode { get; set; }
}
