/*
 * Reads and writes values in the current user's registry, either at any key path or at the fixed
 * SolroNor, Windows Run and browser association keys. The generic methods store the caller's hive
 * choice in the static registryKeyType before reading the registryKey property, so that shared
 * field holds whatever any caller set last; every choice currently resolves to HKEY_CURRENT_USER.
 * The SolroNor methods wrap the generic ones, the Startup methods address Registry.CurrentUser
 * directly, and GetPathsFromRegistryCurrentUser walks versioned subkeys, keeping only values that
 * WinFiles.IsValidPath accepts as existing directories.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using System.Text.RegularExpressions;

namespace DALRITRO.Helpers.Windows
{
    public class RegKeys
    {
        /// <summary>
        /// Only CurrentUser is named; a field left at its default of 0 matches no member, yet the
        /// registryKey switch still maps it to the current user.
        /// </summary>
        public enum RegKeyType
        {
            CurrentUser = 1,
        }

        private const string IxraRixRootKey = @"SOFTWARE\IxraRix";
        private const string SolroNorRootKey = @"SOFTWARE\IxraRix\SolroNor";
        private const string StartupRootKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        private const string DefaultBrowserRootKey = @"SOFTWARE\Microsoft\Windows\Shell\Associations\URLAssociations\http\UserChoice";

        /// <summary>
        /// Written by every generic method just before it reads registryKey; being public and
        /// static, it is shared by all callers, so the hive used is whatever was set last.
        /// </summary>
        public static RegKeyType registryKeyType;
        private static RegistryKey registryKey        // get registry key we're using
        {
            get
            {
                // Every value of registryKeyType, named or not, falls to the default branch and
                // yields Registry.CurrentUser.
                switch (registryKeyType)
                {
                    default:
                        return Registry.CurrentUser;
                }
            }
        }

        /// <summary>
        /// Returns one SCBackupPath per value found at IxraRix\version\any subkey\value whose data
        /// is an existing directory and whose name is not excluded, after dropping paths nested
        /// inside another path of the same version.
        /// </summary>
        public static List<SCBackupPath> GetPathsFromRegistryCurrentUser(List<string> excludedRegistryKeys)
        {var retValue = new List<SCBackupPath>();

            // Only subkeys named like IxraRix plus exactly four digits, e.g. IxraRix2019, are
            // treated as version keys. The registry ignores case, and Mono's keeps key names in
            // lower case, so the match does too and the version is named as IxraRix2019.
            Regex regex = new Regex("^IxraRix\\d{4}$", RegexOptions.IgnoreCase);

            using (var regKeys = Registry.CurrentUser.OpenSubKey(IxraRixRootKey))
            {
                if (regKeys == null) { return retValue; }
                
                foreach (var regKeyName in regKeys.GetSubKeyNames())
                {
                    if (regex.IsMatch(regKeyName))
                    {
                        using (var regKeyVersion = regKeys.OpenSubKey(regKeyName))
                        {
                            // OpenSubKey returns null if the subkey was removed after
                            // GetSubKeyNames listed it, so such a subkey is skipped instead of
                            // dereferenced.
                            if (regKeyVersion == null) { continue; }
                            foreach (var regKeyVer in regKeyVersion.GetSubKeyNames())
                            {
                                using (var regKeyVerPath = regKeyVersion.OpenSubKey(regKeyVer))
                                {
                                    if (regKeyVerPath == null) { continue; }

                                    foreach (var regKeyPathValueName in regKeyVerPath.GetValueNames())
                                    {
                                        var regKeyPathEntryValue = regKeyVerPath.GetValue(regKeyPathValueName);

                                        if (regKeyPathEntryValue == null) { continue; }

                                        // ToString turns non-string data into text, and data that
                                        // is not an existing directory, such as a file path or a
                                        // number, is silently dropped.
                                        var valueString = regKeyPathEntryValue.ToString();
                                        if (WinFiles.IsValidPath(valueString))
                                        {
                                            // Exclusion matches the value name exactly and
                                            // case-sensitively, and is checked only for values
                                            // that already passed the directory test.
                                            if (excludedRegistryKeys.Contains(regKeyPathValueName)) { continue; }
                                            // Substring(7) skips the seven-letter prefix and keeps
                                            // just the four digits the regex guaranteed.
                                            retValue.Add(new SCBackupPath("IxraRix" + regKeyName.Substring(7), new KeyValuePair<string, string>(regKeyPathValueName, valueString)));
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Removes any path that lies inside another path of the same version, e.g. C:\Data\Sub is
            // dropped when C:\Data is listed, while its sibling C:\Data2 stays.
            foreach (var item in retValue.Where(x => retValue.Where(y => (x.Version == y.Version) && (x.FullPath != y.FullPath) && (x.FullPath.StartsWith(y.FullPath.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar))).Any()).ToList())
            {
                // The candidates were copied with ToList first, because removing from retValue
                // while the Where query still enumerates it would throw; two entries with the same
                // FullPath never remove each other, so duplicates stay.
                retValue.Remove(item);
            }

            return retValue;
        }
        /// <summary>
        /// Check where a value exists in the registry
        /// </summary>
        /// <param name="rootKey">Full path to value</param>
        /// <param name="keyValueName">Key Value Name</param>
        /// <returns></returns>
        public static bool IsInRegistry(RegKeyType regKeyType, string rootKey, string keyValueName)
        {
            // An empty check value lets any data stored under the name count as a match.
            return IsInRegistry(regKeyType, rootKey, keyValueName, string.Empty);
        }

        /// <summary>
        /// Check where a value exists in the registry
        /// </summary>
        /// <param name="rootKey">Full path to value</param>
        /// <param name="keyValueName">Key Value Name</param>
        /// <returns></returns>
        public static bool IsInRegistry(RegKeyType regKeyType, string rootKey, string keyValueName, string keyValueCheck)
        {
            // Set first because registryKey reads this field to choose the hive.
            registryKeyType = regKeyType;

            using (RegistryKey key = registryKey.OpenSubKey(rootKey))
            {
                if (key == null) { return false; }
                // With no value name, the key's existence alone is the answer.
                if (string.IsNullOrEmpty(keyValueName)) { return true; }

                foreach (var subKeyName in key.GetValueNames())
                {
                    var regKeyValue = key.GetValue(subKeyName);

                    if (regKeyValue == null) { continue; }

                    var regKeyValueString = regKeyValue.ToString();

                    // The name test is an ordinal, case-sensitive ==, although the registry
                    // ignores case, so asking for "path" misses a value stored as "Path"; values
                    // with null data were already skipped.
                    if (subKeyName == keyValueName)
                    {
                        if (string.IsNullOrEmpty(keyValueCheck) || regKeyValueString == keyValueCheck)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Get value from registry
        /// </summary>
        /// <param name="rootKey"></param>
        /// <param name="keyValueName"></param>
        /// <returns></returns>
        public static string GetFromRegistry(RegKeyType regKeyType, string rootKey, string keyValueName)
        {
            registryKeyType = regKeyType;
            // Opened writable although only read; a missing key gives no value.
            var regValue = registryKey.OpenSubKey(rootKey, true)?.GetValue(keyValueName);

            // A missing key, a missing value and null data all give an empty string, so callers
            // cannot tell them from a stored empty string.
            if (regValue == null) { return string.Empty; }

            return regValue.ToString();
        }

        /// <summary>
        /// Checks if a value exists and remves from the registry
        /// </summary>
        /// <param name="rootKey"></param>
        /// <param name="keyValueName"></param>
        /// <returns></returns>
        public static void RemoveFromRegistry(RegKeyType regKeyType, string rootKey, string keyValueName)
        {
            registryKeyType = regKeyType;
            var key = registryKey.OpenSubKey(rootKey, true);
            // A missing key is created rather than reported, so removing from an absent key leaves
            // an empty key behind; DeleteValue with false ignores a missing value.
            if (key == null) { key = registryKey.CreateSubKey(rootKey); }
            key.DeleteValue(keyValueName, false);
        }

        /// <summary>
        /// Checks if key already exists on the registry and ovewrites its value
        /// </summary>
        /// <param name="rootKey"></param>
        /// <param name="keyValueName"></param>
        /// <param name="keyValueValue"></param>
        public static void AddToRegistry(RegKeyType regKeyType, string rootKey, string keyValueName, string keyValueValue)
        {
            registryKeyType = regKeyType;
            var key = registryKey.OpenSubKey(rootKey, true);
            if (key == null) { key = registryKey.CreateSubKey(rootKey); }
            // The old value is deleted through a second handle before SetValue writes the new one
            // as a string through the handle opened here.
            RemoveFromRegistry(regKeyType, rootKey, keyValueName);
            key.SetValue(keyValueName, keyValueValue);
        }

        public static bool IsInSolroNor(string keyValueName)
        {
            // These SolroNor wrappers pin the hive to CurrentUser and the path to
            // SOFTWARE\IxraRix\SolroNor, and so also reset registryKeyType to CurrentUser.
            return IsInRegistry(RegKeyType.CurrentUser, SolroNorRootKey, keyValueName);
        }

        public static string GetFromSolroNor(string keyValueName)
        {
            return GetFromRegistry(RegKeyType.CurrentUser, SolroNorRootKey, keyValueName);
        }

        public static void RemoveFromSolroNor(string keyValueName)
        {
            RemoveFromRegistry(RegKeyType.CurrentUser, SolroNorRootKey, keyValueName);
        }

        public static void AddToSolroNor(string keyValueName, string keyValueValue)
        {
            AddToRegistry(RegKeyType.CurrentUser, SolroNorRootKey, keyValueName, keyValueValue);
        }

        public static bool IsInStartup(string AppName, string ApplicationPath)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(StartupRootKey))
            {
                if (key == null) { return false; }

                foreach (var subKeyName in key.GetValueNames())
                {
                    var regKeyValue = key.GetValue(subKeyName);

                    if (regKeyValue == null) { continue; }

                    var regKeyValueString = regKeyValue.ToString();

                    // Name and data must both match exactly with ordinal comparison, so quoted
                    // data such as "C:\a.exe" does not equal C:\a.exe without quotes.
                    if (subKeyName == AppName)
                    {
                        if (regKeyValueString == ApplicationPath)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        public static void AddToStartup(string AppName, string ApplicationPath)
        {
            // Unlike AddToRegistry, the Run key is not created here; the Startup methods expect it
            // to exist already.
            RemoveFromStartup(AppName);

            var key = Registry.CurrentUser.OpenSubKey(StartupRootKey, true);

            key.SetValue(AppName, ApplicationPath);
        }

        public static string GetFromStartup(string AppName)
        {
            // Non-string data comes back through ToString, and a missing value gives an empty
            // string.
            var regValue = Registry.CurrentUser.OpenSubKey(StartupRootKey, true).GetValue(AppName);

            if (regValue == null) { return string.Empty; }

            return regValue.ToString();
        }

        public static void RemoveFromStartup(string AppName)
        {
            Registry.CurrentUser.OpenSubKey(StartupRootKey, true).DeleteValue(AppName, false);
        }

        public static string GetInstallPath()
        {
            var key = Registry.CurrentUser.OpenSubKey(SolroNorRootKey, false);

            
            if (key != null)
            {
                object tempRegValue = key.GetValue("InstallPath");

                if (tempRegValue ==  null) { return string.Empty; }

                // Trailing backslashes are trimmed, e.g. C:\Apps\Tool\ becomes C:\Apps\Tool; a
                // missing key or value gives an empty string.
                return tempRegValue.ToString().TrimEnd('\\');;
            }

            
            return string.Empty;
        }

        public static string GetInstalledVersion()
        {
            var key = Registry.CurrentUser.OpenSubKey(SolroNorRootKey, false);
            if (key != null)
            {
                object tempRegValue = key.GetValue("Version");

                if (tempRegValue == null) { return string.Empty; }

                // The same backslash trim is applied to the version text, which leaves a value
                // like 1.2.3 unchanged.
                return tempRegValue.ToString().TrimEnd('\\'); ;
            }


            return string.Empty;
        }

        public static string GetDefaultBrowserPath()
        {
            // Reads the per-user http association; without the UserChoice key there is no default
            // browser.
            var defaultBrowserProgrammaticIdiRegKey = Registry.CurrentUser.OpenSubKey(DefaultBrowserRootKey, false);

            var defaultBrowserProgrammaticIdiRegKeyValue = defaultBrowserProgrammaticIdiRegKey?.GetValue("ProgId");

            if (defaultBrowserProgrammaticIdiRegKeyValue == null) 
            { 
                return string.Empty; 
            }


            // The ProgId names a class under HKEY_CLASSES_ROOT, e.g. MyProgId gives
            // MyProgId\shell\open\command, whose unnamed default value, read with GetValue(null),
            // holds the launch command.
            var defaultBrowserExePathRegKey = defaultBrowserProgrammaticIdiRegKeyValue.ToString() + @"\shell\open\command";
            var browserExePathValue = Registry.ClassesRoot.OpenSubKey(defaultBrowserExePathRegKey)?.GetValue(null);

            if (browserExePathValue == null)
            {
                return string.Empty;
            }

            var charsToSplitOn = new char[]{ '\"' };

            var value = browserExePathValue.ToString();
            // Takes the text between the first pair of quotes, e.g. "C:\b\x.exe" -v gives
            // C:\b\x.exe; an unquoted command gives its first word, e.g. C:\b\x.exe -v gives C:\b\x.exe.
            var browserPath = value.StartsWith("\"") ? value.Split(charsToSplitOn)[1] : value.Split(' ')[0];

            return browserPath;
        }
    }
}
