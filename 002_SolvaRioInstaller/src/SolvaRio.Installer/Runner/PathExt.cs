/*
 * String extensions that compare paths, ignoring case. Two nulls are equal and a single null is
 * unequal. IsEqual resolves both sides to full paths first, while IsEqualRelPath compares the text
 * as given.
 */
using System;
using System.IO;
using System.Reflection.PortableExecutable;

namespace SolvaRio.Installer
{
    public static class PathExt
    {
        public static bool IsEqual(this string path1, string path2)
        {
            if (path1 == null && path2 == null)
                return true;
            if (path1 == null || path2 == null)
                return false;

            // Full-path resolution plus trimming trailing backslashes makes "C:\a\" equal "c:\A".
            return String.Compare(Path.GetFullPath(path1).TrimEnd('\\'), Path.GetFullPath(path2).TrimEnd('\\'), StringComparison.InvariantCultureIgnoreCase) == 0;
        }

        public static bool IsEqualRelPath(this string path1, string path2)
        {
            if (path1 == null && path2 == null)
                return true;
            if (path1 == null || path2 == null)
                return false;

            // No normalization happens here, so "a\b" and "a\.\b" differ.
            return String.Compare(path1, path2, StringComparison.InvariantCultureIgnoreCase) == 0;
        }
    }
}
