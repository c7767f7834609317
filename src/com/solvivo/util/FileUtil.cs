using System.IO;

namespace com.solvivo.util
{
    public static class FileUtil
    {
        /// <summary>
        /// True when the path names an existing folder; a file or a missing path gives false.
        /// </summary>
        public static bool IsDirectorySimple(string path)
        {
            return Directory.Exists(path);
        }
    }
}
