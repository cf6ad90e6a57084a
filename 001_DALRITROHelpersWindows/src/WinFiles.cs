/*
 * Decides whether a string names an existing directory after resolving it to an absolute path.
 */
using System;
using System.IO;
using System.Security;

namespace DALRITRO.Helpers.Windows
{
    public class WinFiles
    {
        public static bool IsValidPath(string path)
        {
            return TryGetFullPath(path, out string fullPath);
        }

        /// <summary>
        /// Four path exceptions become false; result keeps the resolved path even if no directory
        /// exists there, stays empty for blank input, and a file's path also gives false.
        /// </summary>
        public static bool TryGetFullPath(string path, out string result)
        {
            result = string.Empty;
            if (string.IsNullOrWhiteSpace(path)) { return false; }

            bool status = false;
            try
            {
                result = Path.GetFullPath(path);
                status = Directory.Exists(result);
            }
            catch (ArgumentException) { } // Path invalid
            catch (SecurityException) { } // not allowed to use path
            catch (NotSupportedException) { } // Path contains ":" not from drive letter
            catch (PathTooLongException) { } // Path too long

            return status;
        }

    }
}
