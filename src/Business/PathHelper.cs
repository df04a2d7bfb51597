using System;
using System.IO;

namespace Dravidor.Business
{
    public static class PathHelper
    {
        /// <summary>
        /// "Blocks\MyBlock" with ".dwg" gives "Blocks\MyBlock.dwg"; a path that ends in the extension,
        /// in any case, is returned as it is.
        /// </summary>
        public static string AddExtensionIfMissing(string path, string extension)
        {
            return path.EndsWith(extension, StringComparison.OrdinalIgnoreCase) ? path : path + extension;
        }

        /// <summary>
        /// Compares full paths ignoring case, as on Windows.
        /// </summary>
        public static bool IsSameFile(string path1, string path2)
        {
            if (string.IsNullOrEmpty(path1) || string.IsNullOrEmpty(path2))
                return false;
            return string.Equals(Path.GetFullPath(path1), Path.GetFullPath(path2), StringComparison.OrdinalIgnoreCase);
        }
    }
}
