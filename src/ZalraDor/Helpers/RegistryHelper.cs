/*
 * Finds installs of the portal from Windows uninstall entries and per-user profile folders, and
 * removes their registry traces. GetPortalsFromRegistry scans the machine uninstall key and every
 * hive under HKEY_USERS, and keeps each subkey that IsPortalRegistry accepts. GetUserProfiles
 * reads ProfileList and each user's shell folders, and GetPortalsFromUserFolders uses those
 * profiles together with the registry results to locate app-data folders and shortcuts.
 * DeleteRegistryKey and DeleteAutoStart reopen the hive and view recorded in a PortalRegistryInfo,
 * so they depend on RegistryKey and Is32BitRegistryView having been set during the scan.
 */
using ZalraDor.Models;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ZalraDor.Helpers
{
    static class RegistryHelper
    {
        const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
        const string ShellKey = @"\Software\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders";
        /// <summary>
        /// Starts with a backslash because it is appended directly to a SID or ".DEFAULT" to form a
        /// path under HKEY_USERS.
        /// </summary>
        const string UserShellKey = @"\Software\Microsoft\Windows\CurrentVersion\Explorer\User Shell Folders";
        /// <summary>
        /// These folder names are matched at the end of uninstall key names and InstallLocation
        /// values, and are joined under AppData, LocalAppData and Program Files (x86).
        /// </summary>
        const string FolderInAppData = "BrideMex Portal";
        const string FolderLocalInAppData = "bridemexportal";
        const string DefaultFolderNameInProgram = "BrideMex Portal";
        const string ProfileList = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList";

        public static IList<PortalRegistryInfo> GetPortalsFromRegistry(Parameters parameters)
        {
            // A null or empty CleanUpAppNames gives an empty set, so the final display-name check
            // in IsPortalRegistry cannot match; the set uses the default ordinal, case-sensitive
            // string comparison.
            var specifiedApps = parameters.CleanUpAppNames?.Length > 0 ? new HashSet<string>(parameters.CleanUpAppNames) : new HashSet<string>();

            // ToArray runs the lazy iterator to the end here, so every registry key it opens is
            // disposed before the list is returned.
            return GetUninstallKeys(specifiedApps).ToArray();
        }

        static IEnumerable<PortalRegistryInfo> GetUninstallKeys(HashSet<string> specifiedApps)
        {
            // On 64-bit Windows only the 32-bit view of the machine uninstall key is read,
            // whatever the bitness of this process; entries that exist only in the 64-bit view are
            // not returned.
            if (!Environment.Is64BitOperatingSystem)
            {
                foreach (var info in GetUninstallKeys(Registry.LocalMachine, UninstallKey, specifiedApps))
                    yield return info;
            }
            else
            {
                using (var view32 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                    foreach (var info in GetUninstallKeys(view32, UninstallKey, specifiedApps))
                        yield return info;
            }

            // Each loaded hive under HKEY_USERS is tried, including names that are not plain user
            // SIDs, such as .DEFAULT; hives without an uninstall key are skipped by the null check
            // in the overload below.
            foreach (var userKeyName in Registry.Users.GetSubKeyNames())
                foreach (var info in GetUninstallKeys(Registry.Users, $"{userKeyName}\\{UninstallKey}", specifiedApps))
                    yield return info;
        }

        static IEnumerable<PortalRegistryInfo> GetUninstallKeys(RegistryKey parent, string childPath, HashSet<string> specifiedApps)
        {
            // OpenSubKey returns null when the path does not exist, which ends the sequence
            // without an error.
            var key = parent.OpenSubKey(childPath);
            if (key == null) yield break;

            // The parent key is disposed when enumeration finishes or the caller stops early. Each
            // subkey is closed after TryGetPortalRegistryInfo has copied its values, because
            // PortalRegistryInfo keeps only the key name and not the handle.
            using (key)
                foreach (var keyName in key.GetSubKeyNames())
                    using (var subKey = key.OpenSubKey(keyName, false))
                        if (TryGetPortalRegistryInfo(subKey, specifiedApps, out var info))
                            yield return info;
        }

        /// <summary>
        /// Runs the checks in order and accepts on the first match. installPath is set only when
        /// the folder came from InstallLocation or from the Machine-Wide Installer folder; in every
        /// other case it stays null and TryGetPortalRegistryInfo falls back to the raw
        /// InstallLocation.
        /// </summary>
        private static bool IsPortalRegistry(RegistryKey key, HashSet<string> specifiedApps, out string installPath)
        {
            installPath = null;

            // key.Name is the full path, for example HKEY_LOCAL_MACHINE\...\Uninstall\<entry>, so
            // EndsWith tests the ending of the entry's own name.
            if (key.Name.EndsWith(FolderLocalInAppData, StringComparison.OrdinalIgnoreCase))
                return true;

            if (key.Name.EndsWith(DefaultFolderNameInProgram, StringComparison.OrdinalIgnoreCase))
                return true;

            // Trailing backslashes are trimmed so that a value like C:\Apps\Folder\ still matches
            // by its last folder name; the trimmed form is what becomes installPath.
            var value = key.GetValue("InstallLocation")?.ToString()?.TrimEnd('\\');
            if (value?.EndsWith(FolderLocalInAppData, StringComparison.OrdinalIgnoreCase) == true)
            {
                installPath = value;
                return true;
            }

            if (value?.EndsWith(DefaultFolderNameInProgram, StringComparison.OrdinalIgnoreCase) == true)
            {
                installPath = value;
                return true;
            }

            // This shorter name ending is accepted only when the client executable actually exists
            // in that folder.
            if (value?.EndsWith("bridemex", StringComparison.OrdinalIgnoreCase) == true
                && File.Exists(Path.Combine(value, "BrideMex.Client.exe")))
            {
                installPath = value;
                return true;
            }

            var displayName = key.GetValue("DisplayName")?.ToString();
            if (displayName?.EndsWith("Machine-Wide Installer", StringComparison.OrdinalIgnoreCase) == true)
            {
                var programFiles = Environment.Is64BitOperatingSystem
                    ? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)
                    : Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);

                // For a DisplayName of "X Machine-Wide Installer" this gives "X Installer". That
                // folder is looked for under Program Files (x86) on 64-bit Windows, or under
                // Program Files otherwise, and the entry is accepted only if it holds the portal
                // executable.
                var installerFolderName = displayName.Replace("Machine-Wide Installer", string.Empty).TrimEnd() + " Installer";

                var portalFolderPath = Path.Combine(programFiles, installerFolderName);

                if (File.Exists(Path.Combine(portalFolderPath, "bridemexportal.exe")))
                {
                    installPath = portalFolderPath;
                    return true;
                }
            }

            var publisher = key.GetValue("Publisher")?.ToString();
            // Publisher and display-name comparisons here are exact and case-sensitive. One
            // specific display name is excluded from this help-link check, but it can still be
            // accepted by the version check below.
            if ("BrideMex".Equals(publisher) && !string.Equals(displayName, "BrideMex HUD"))
            {
                var helpLink = key.GetValue("HelpLink")?.ToString();
                var urlInfoAbout = key.GetValue("URLInfoAbout")?.ToString();
                if ("https://www.bridemex.com" == helpLink || "https://www.bridemex.com" == urlInfoAbout)
                    return true;
            }

            var displayVersion = key.GetValue("DisplayVersion")?.ToString();
            // Any entry from this publisher whose version starts with "4." is accepted, for
            // example 4.12.0; "14.0" does not match, because StartsWith compares from the first
            // character.
            if ("BrideMex".Equals(publisher) && displayVersion?.StartsWith("4.") == true)
                return true;

            // As a last resort, the exact, case-sensitive DisplayName is checked against the
            // caller's CleanUpAppNames; a null DisplayName does not match.
            if (specifiedApps.Contains(displayName))
                return true;

            return false;
        }

        private static bool TryGetPortalRegistryInfo(RegistryKey key, HashSet<string> specifiedApps, out PortalRegistryInfo portal)
        {
            portal = null;
            if (!IsPortalRegistry(key, specifiedApps, out var installPath))
                return false;

            // The values are copied while the key is still open. InstallLocation prefers the
            // trimmed path from IsPortalRegistry and otherwise keeps the raw value, which may
            // still end in a backslash or be null.
            portal = new PortalRegistryInfo
            {
                InstallLocation = installPath ?? key.GetValue("InstallLocation")?.ToString(),
                DisplayName = key.GetValue("DisplayName")?.ToString(),
                DisplayIcon = key.GetValue("DisplayIcon")?.ToString(),
                DisplayVersion = key.GetValue("DisplayVersion")?.ToString(),
                Comments = key.GetValue("Comments")?.ToString(),
                Publisher = key.GetValue("Publisher")?.ToString(),
                UninstallString = key.GetValue("UninstallString")?.ToString(),
                QuietUninstallString = key.GetValue("QuietUninstallString")?.ToString(),
                RegistryKey = key.Name,
                Is32BitRegistryView = key.View == RegistryView.Registry32,
            };
            return true;
        }

        /// <summary>
        /// Returns one PortalAppDataInfo for each profile that has a matching shortcut, a branded
        /// folder or either app folder; profiles with none of these are left out, so the list can
        /// be shorter than users.
        /// </summary>
        public static IList<PortalAppDataInfo> GetPortalsFromUserFolders(IList<PortalRegistryInfo> registryPortals, UserProfileInfo[] users)
        {
            if (registryPortals == null)
                throw new ArgumentNullException(nameof(registryPortals));

            if (users == null)
                throw new ArgumentNullException(nameof(users));

            // Built once and shared by every profile, because shortcuts pointing into this folder
            // are searched for in each user's desktop and menu folders.
            var folderInProgram = new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), DefaultFolderNameInProgram));

            var infoList = new List<PortalAppDataInfo>();
            foreach (var user in users)
            {
                if (TryGetPortalAppDataInfo(user, folderInProgram, registryPortals, out var folderInfo))
                    infoList.Add(folderInfo);
            }

            return infoList;
        }

        /// <summary>
        /// Materialises the profiles so that the registry handles opened while reading them are
        /// released before returning.
        /// </summary>
        public static UserProfileInfo[] GetUserProfiles()
        {
            return GetUserProfilesFromRegistry().ToArray();
        }

        static IEnumerable<UserProfileInfo> GetUserProfilesFromRegistry()
        {
            using (var profileList = Registry.LocalMachine.OpenSubKey(ProfileList))
                foreach (var sid in profileList.GetSubKeyNames())
                    using (var profileEntry = profileList.OpenSubKey(sid))
                    {
                        var profileImagePath = profileEntry.GetValue("ProfileImagePath")?.ToString();
                        if (string.IsNullOrEmpty(profileImagePath) || !Directory.Exists(profileImagePath))
                            continue;

                        // A profile is kept only if its folder exists, FullProfile is the integer
                        // 1 and LocalProfileLoadTimeLow is present. A REG_DWORD value comes back
                        // as int, so a FullProfile stored with any other type fails the pattern
                        // and the profile is skipped.
                        if (!(profileEntry.GetValue("FullProfile") is int fullProfile) || fullProfile != 1)
                            continue;

                        if (profileEntry.GetValue("LocalProfileLoadTimeLow") == null)
                            continue;

                        // A user's own hive appears under HKEY_USERS only while it is loaded.
                        // Otherwise the .DEFAULT shell folders are used, and GetPathValue still
                        // rebases their %USERPROFILE% paths onto this profile.
                        var userShell = Registry.Users.OpenSubKey(sid + UserShellKey) ??
                                     Registry.Users.OpenSubKey(".DEFAULT" + UserShellKey);
                        if (userShell == null)
                            continue;

                        using (userShell)
                        {
                            yield return new UserProfileInfo
                            {
                                Sid = sid,
                                ProfileImagePath = profileImagePath,
                                AppData = GetPathValue(userShell, "AppData", profileImagePath),
                                LocalAppData = GetPathValue(userShell, "Local AppData", profileImagePath),
                                Desktop = GetPathValue(userShell, "Desktop", profileImagePath),
                                StartMenu = GetPathValue(userShell, "Start Menu", profileImagePath),
                                Startup = GetPathValue(userShell, "Startup", profileImagePath),
                            };
                        }
                    }
        }

        static string GetPathValue(this RegistryKey shellKey, string name, string imagePath)
        {
            var path = shellKey.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames)?.ToString();
            if (string.IsNullOrEmpty(path))
                return null;

            const string userTemplateFolder = @"%USERPROFILE%";
            if (!path.StartsWith(userTemplateFolder, StringComparison.OrdinalIgnoreCase))
                return path;

            // Trimming spaces and backslashes from imagePath leaves a single separator when the
            // rest of the value begins with its own backslash, as in the example above.
            return imagePath.Trim(' ', '\\') + path.Substring(userTemplateFolder.Length);
        }

        static string GetPathValue(this RegistryKey shellKey, string name)
        {
            return shellKey.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames)?.ToString();
        }

        /// <summary>
        /// Both AppData and LocalAppData must be known; otherwise the profile is skipped even if it
        /// has shortcuts.
        /// </summary>
        private static bool TryGetPortalAppDataInfo(UserProfileInfo profile, DirectoryInfo folderInProgram, IList<PortalRegistryInfo> registryPortals, out PortalAppDataInfo portal)
        {
            portal = null;
            if (string.IsNullOrWhiteSpace(profile.AppData))
                return false;

            if (string.IsNullOrWhiteSpace(profile.LocalAppData))
                return false;

            DirectoryInfo appDataFolder = new DirectoryInfo(Path.Combine(profile.AppData, FolderInAppData));
            DirectoryInfo localAppDataFolder = new DirectoryInfo(Path.Combine(profile.LocalAppData, FolderLocalInAppData));

            // Each registry result's BrandedFolderName is tried as a folder under this profile's
            // AppData, and only existing folders are kept; several entries with the same name give
            // repeated paths.
            var brandedFolders = registryPortals
                .Select(p => p.BrandedFolderName).Where(n => !string.IsNullOrEmpty(n))
                .Select(n => Path.Combine(profile.AppData, n))
                .Where(f => Directory.Exists(f))
                .ToArray();

            var appDataInfo = new PortalAppDataInfo()
            {
                BrandedFoldersInAppData = brandedFolders,
                FolderInAppData = appDataFolder.FullName,
                FolderInLocalAppData = localAppDataFolder.FullName,
                Desktop = profile.Desktop,
                StartMenu = profile.StartMenu,
                Startup = profile.Startup,
            };

            var shortcuts = FindShortcuts(localAppDataFolder, folderInProgram, appDataInfo.Desktop, appDataInfo.StartMenu, appDataInfo.Startup);
            // The profile is reported only if something was found: a shortcut, a branded folder,
            // or either app folder on disk.
            if (shortcuts.Length < 1 && brandedFolders.Length < 1 && !appDataFolder.Exists && !localAppDataFolder.Exists)
                return false;
            appDataInfo.Shortcuts = shortcuts;

            portal = appDataInfo;

            return true;
        }

        /// <summary>
        /// Searches every path twice, first for shortcuts targeting the LocalAppData app folder and
        /// then for shortcuts targeting the Program Files folder. Nested search paths such as Start
        /// Menu and Startup can overlap, so the same file may appear more than once.
        /// </summary>
        static FileInfo[] FindShortcuts(DirectoryInfo appFolder, DirectoryInfo folderInProgram, params string[] searchPaths)
        {
            Logger.LogInfo("Searching shortcuts in " + string.Join(";", searchPaths));

            var resultInAppData = searchPaths.SelectMany(p => Uninstaller.FindShortcuts(p, appFolder)).ToArray();
            var resultInProgram = searchPaths.SelectMany(p => Uninstaller.FindShortcuts(p, folderInProgram)).ToArray();
            return resultInAppData.Concat(resultInProgram).ToArray();
        }

        /// <summary>
        /// Rebuilds the key from its recorded name. A name starting with HKEY_USERS opens that hive
        /// and any other name opens HKEY_LOCAL_MACHINE; the text after the first backslash is used
        /// as the subkey path. Example: HKEY_USERS\S-1\Software\...\Uninstall\App deletes
        /// S-1\Software\...\Uninstall\App. Failures are logged as warnings and are not rethrown.
        /// </summary>
        public static void DeleteRegistryKey(PortalRegistryInfo info)
        {
            try
            {
                if (string.IsNullOrEmpty(info?.RegistryKey))
                    return;

                var isUserKey = info.RegistryKey.StartsWith("HKEY_USERS", StringComparison.OrdinalIgnoreCase);

                RegistryHive hive = isUserKey ? RegistryHive.Users : RegistryHive.LocalMachine;

                // A key found through the 32-bit view is reopened in that view, so its path
                // resolves to the same place it was read from.
                RegistryView view = info.Is32BitRegistryView ? RegistryView.Registry32 : RegistryView.Default;

                using (RegistryKey localKey = RegistryKey.OpenBaseKey(hive, view))
                {
                    int position = info.RegistryKey.IndexOf('\\');
                    string path = info.RegistryKey.Substring(position + 1);

                    Logger.LogInfo($"Removing registry key: {info.RegistryKey}");
                    // throwOnMissingSubKey is false, so a key already removed by the uninstall
                    // command that runs before this is not treated as an error.
                    localKey.DeleteSubKeyTree(path, false);
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarn(ex.Message);
            }
        }

        /// <summary>
        /// Removes values from the machine Run key, in the recorded view, whose command text
        /// contains the install folder followed by a backslash; per-user Run keys are not touched.
        /// Errors are logged and swallowed.
        /// </summary>
        public static void DeleteAutoStart(PortalRegistryInfo info)
        {
            try
            {
                var installPath = info.InstallLocation?.TrimEnd('\\');
                if (string.IsNullOrWhiteSpace(installPath))
                    return;

                // The appended backslash keeps C:\App from matching a value such as C:\App2\x.exe.
                // The blank check above stops a lone backslash, which almost every Run value
                // contains.
                installPath += '\\';

                RegistryView view = info.Is32BitRegistryView ? RegistryView.Registry32 : RegistryView.Default;
                using (RegistryKey localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                using (RegistryKey key = localKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true))
                    foreach (var valueName in key.GetValueNames())
                    {
                        var value = key.GetValue(valueName, null)?.ToString();
                        if (!string.IsNullOrEmpty(value) && value.IndexOf(installPath, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            Logger.LogInfo($"Removing registry value: {key.Name}\\{valueName}");
                            key.DeleteValue(valueName, false);
                        }
                    }
            }
            catch (Exception ex)
            {
                Logger.LogWarn(ex.Message);
            }
        }
    }
}
