/*
 * Message payload holding only a FileInfo for the file to act on.
 */
using System.IO;

namespace SolvaRio.Installer.UI.Models.Messages;

public class AddLicenseByFileMessage
{
    public FileInfo FileInfo { get; set; }
}
