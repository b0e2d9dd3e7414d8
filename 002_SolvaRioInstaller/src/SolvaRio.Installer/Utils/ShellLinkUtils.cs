/*
 * Compares Windows shell link files with expected target paths and arguments, or with each other.
 * Each link is loaded through the ShellLink COM object via IPersistFile, and its target and
 * argument strings are read into fixed buffers. A missing link file makes every check return false
 * instead of throwing. Targets are compared with PathExt.IsEqual, arguments by exact string
 * equality, and a null expected value counts as empty.
 */
using System.Text;

namespace SolvaRio.Installer
{
    public static class ShellLinkUtils
    {
       
        public static bool CheckTargetsSameAsLink(string linkPath, string targetPath)
        {
            if (!File.Exists(linkPath)) return false;

            IShellLink link = new ShellLink();
            var linkFile = (IPersistFile)link;
            // Loads the link contents into the COM object; the 0 is the open mode passed to
            // IPersistFile.Load.
            linkFile.Load(linkPath, 0);

            return CheckTargetsSame(link, targetPath);
        }

        public static bool CheckTargetsAndArgumentsSameAsLink(string linkPath, string targetPath, string targetArguments)
        {
            if (!File.Exists(linkPath)) return false;

            IShellLink link = new ShellLink();
            var linkFile = (IPersistFile)link;
            linkFile.Load(linkPath, 0);

            return CheckTargetsSame(link, targetPath) && CheckArgumentsSame(link, targetArguments);
        }

        public static bool CheckTwoLinksAreSame(string linkPath1, string linkPath2, bool considerArguments = false)
        {
            if (!File.Exists(linkPath1) || !File.Exists(linkPath2)) return false;

            IShellLink link = new ShellLink();
            var file = (IPersistFile)link;
            file.Load(linkPath1, 0);

            IShellLink link2 = new ShellLink();
            var file2 = (IPersistFile)link2;
            file2.Load(linkPath2, 0);

            // Without considerArguments only the resolved targets are compared, so two links to
            // the same executable with different arguments still count as equal.
            if (!considerArguments)
                return CheckTargetsSame(link, GetPath(link2));
            else
                return CheckTargetsSame(link, GetPath(link2)) && CheckArgumentsSame(link, GetArguments(link2));
        }

        private static bool CheckTargetsSame(IShellLink link, string targetPath)
        {
            return PathExt.IsEqual(GetPath(link), targetPath ?? string.Empty);
        }

        private static bool CheckArgumentsSame(IShellLink link, string targetArguments)
        {
            return GetArguments(link) == (targetArguments ?? string.Empty);
        }

        private static string  GetPath(IShellLink link)
        {
            // Capacity and maximum capacity are both 260, so this buffer cannot grow beyond 260
            // characters.
            StringBuilder sb = new StringBuilder(260, 260);
            _WIN32_FIND_DATAW data = new _WIN32_FIND_DATAW();
            link.GetPath(sb, sb.Capacity, ref data, 0);
            return sb.ToString();
        }
        private static string GetArguments(IShellLink link)
        {
            StringBuilder sb = new StringBuilder(260, 260);
            link.GetArguments(sb, sb.Capacity);
            return sb.ToString();
        }
    }
}
