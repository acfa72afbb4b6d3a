using System;
using System.IO;

namespace Common
{
    public static class Constants
    {
        /// <summary>
        /// The full path of folder inside the program's own folder, created when missing.
        /// </summary>
        public static string GetDataDirectoryPath(string folder)
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, folder);
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
