using System;
using System.IO;

namespace ZenraTra.General
{
    public static class TextHelpers
    {
        /// <summary>
        /// Shortens a path to at most cch characters by replacing its middle with "...", keeping
        /// the file name whole where it fits.
        /// </summary>
        public static string TruncatePath(string path, int cch)
        {
            if (path == null || path.Length <= cch)
                return path;
            const string sEllipsis = "...";
            string sName = Path.GetFileName(path);
            int cchHead = cch - sEllipsis.Length - sName.Length - 1;
            if (cchHead <= 0)
                return sEllipsis + path.Substring(path.Length - Math.Max(0, cch - sEllipsis.Length));
            return path.Substring(0, cchHead) + sEllipsis + Path.DirectorySeparatorChar + sName;
        }
    }
}
