using System;
using System.IO;

namespace Torlatix
{
    /// <summary>
    /// Path forms the converter compares and hands to the office.
    /// </summary>
    static class StringExtensions
    {
        /// <summary>
        /// Full path of a folder ending in a directory separator, e.g. "C:\OpenOffice 4\program\".
        /// </summary>
        public static string GetFullPathWithSlash(this string path)
        {
            string fullPath = Path.GetFullPath(path);
            return fullPath.EndsWith(Path.DirectorySeparatorChar.ToString())
                       ? fullPath
                       : fullPath + Path.DirectorySeparatorChar;
        }

        /// <summary>
        /// Folder of a file path, in the form of GetFullPathWithSlash.
        /// </summary>
        public static string GetParentDirectoryNameWithSlash(this string path)
        {
            return Path.GetDirectoryName(path).GetFullPathWithSlash();
        }

        /// <summary>
        /// Local path to the file URL that UNO calls take, e.g. "/tmp/out.pdf" to "file:///tmp/out.pdf".
        /// </summary>
        public static string PathConverter(this string path)
        {
            return new Uri(Path.GetFullPath(path)).AbsoluteUri;
        }

        /// <summary>
        /// File URL back to the local path, e.g. "file:///tmp/out_1-10.pdf" to "/tmp/out_1-10.pdf".
        /// </summary>
        public static string RemovePrefixFile(this string url)
        {
            return new Uri(url).LocalPath;
        }
    }
}
