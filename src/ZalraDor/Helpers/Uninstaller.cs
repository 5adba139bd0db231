/*
 * Removes a found portal install in two parts. CleanUpPortalInRegistry runs the entry's uninstall
 * command silently, deletes the install folder after stopping executables in it, and then deletes
 * the uninstall key and matching Run values, so the uninstaller runs while its folder and key
 * still exist. CleanUpPortalInAppData deletes one profile's shortcuts, branded folders and
 * LocalAppData folder, and deletes the AppData settings folder unless KeepUserSettings is set.
 * RegistryHelper also uses FindShortcuts while discovering installs.
 */
using ZalraDor.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ZalraDor.Helpers
{
    class Uninstaller
    {
        const string MsiUninstaller = "msiexec.exe";
        const string InnoUninstaller = "unins000.exe";

        public static void CleanUpPortalInAppData(PortalAppDataInfo appDataInfo, Parameters parameters, PortalRegistryInfo keep)
        {
            CleanUpShortcuts(appDataInfo, keep);

            foreach (var folder in (appDataInfo.BrandedFoldersInAppData ?? Enumerable.Empty<string>()).Concat(new[] { appDataInfo.FolderInLocalAppData }))
                CleanUpFolder(folder);

            if(!parameters.KeepUserSettings)
                CleanUpFolder(appDataInfo.FolderInAppData);
        }

        private static void CleanUpShortcuts(PortalAppDataInfo appDataInfo, PortalRegistryInfo keep)
        {
            foreach (var shortcut in appDataInfo.GetShortcutsToBeDeleted(keep))
            {
                // The shortcut's location is captured before deletion. A Start Menu folder left
                // empty is then removed too, except a folder named Startup.
                var inStartMenu = shortcut.FullName.StartsWith(appDataInfo.StartMenu, StringComparison.OrdinalIgnoreCase);
                var folder = shortcut.Directory;
                AppUtils.DeleteFile(shortcut);

                if (inStartMenu && folder.IsEmpty() && folder.Name != "Startup")
                    AppUtils.DeleteDirectory(folder, false);
            }
        }

        private static void CleanUpShortcutsOld(PortalAppDataInfo appDataInfo)
        {
            if (string.IsNullOrEmpty(appDataInfo.FolderInLocalAppData))
                return;

            DirectoryInfo appFolder = new DirectoryInfo(appDataInfo.FolderInLocalAppData);

            foreach (var shortcut in FindShortcuts(appDataInfo.Desktop, appFolder).Concat(FindShortcuts(appDataInfo.Startup, appFolder)))
                AppUtils.DeleteFile(shortcut);

            foreach (var shortcut in FindShortcuts(appDataInfo.StartMenu, appFolder))
            {
                AppUtils.DeleteFile(shortcut);
                var folder = shortcut.Directory;
                if (folder.IsEmpty())
                    AppUtils.DeleteDirectory(folder, false);
            }
        }

        /// <summary>
        /// Recursively lists .lnk files under searchPath and keeps those whose resolved target lies
        /// inside appFolder. The Where is lazy, so targets are resolved each time the result is
        /// enumerated.
        /// </summary>
        public static IEnumerable<FileInfo> FindShortcuts(string searchPath, DirectoryInfo appFolder)
        {
            if (!Directory.Exists(searchPath) || appFolder == null)
                return Enumerable.Empty<FileInfo>();

            var folder = new DirectoryInfo(searchPath);
            var shortcuts = folder.GetFiles("*.lnk", SearchOption.AllDirectories);
            if (shortcuts != null && shortcuts.Length < 1)
                return Enumerable.Empty<FileInfo>();

            return shortcuts.Where(s => IsAppShortcut(ShortcutUtils.GetTargetPath(s.FullName), appFolder));
        }

        private static bool IsAppShortcut(string target, DirectoryInfo appFolder)
        {
            if (string.IsNullOrEmpty(target))
                return false;

            if (target.IndexOf("BrideMex") > -1)
                Logger.LogInfo();

            // The trailing backslash makes C:\X\App\a.exe match the folder C:\X\App but not
            // C:\X\App2\a.exe.
            return target.StartsWith(appFolder.FullName + @"\", StringComparison.OrdinalIgnoreCase);
        }

        static void CleanUpFolder(string path)
        {
            if (string.IsNullOrEmpty(path))
                return;

            var folder = new DirectoryInfo(path);
            if (!folder.Exists)
                return;

            // Running executables from the folder are stopped first, so their files are not locked
            // when the folder is deleted.
            foreach (var file in FindExecutables(folder))
                AppUtils.TryKillRunningProcess(file);

            AppUtils.DeleteDirectory(folder, true);
        }

        static IEnumerable<FileInfo> FindExecutables(DirectoryInfo folder)
        {
            if (!folder.Exists)
                return Enumerable.Empty<FileInfo>();

            var files = folder.GetFiles("*.exe", SearchOption.AllDirectories);
            if (files != null && files.Length < 1)
                return Enumerable.Empty<FileInfo>();

            // This check drops files that the *.exe pattern also returns for longer extensions
            // such as .exe1, which Windows wildcard matching includes for three-letter extensions.
            return files.Where(e => e.Extension.Equals(".exe", StringComparison.OrdinalIgnoreCase));
        }

        public static void CleanUpPortalInRegistry(PortalRegistryInfo registryInfo, Parameters parameters)
        {
            UninstallApp(registryInfo);
            CleanUpFolder(registryInfo.InstallLocation);
            RegistryHelper.DeleteRegistryKey(registryInfo);
            RegistryHelper.DeleteAutoStart(registryInfo);
        }

        static void UninstallApp(PortalRegistryInfo info)
        {
            // A non-blank QuietUninstallString wins over UninstallString; if neither is set,
            // nothing runs.
            var command = !string.IsNullOrWhiteSpace(info.QuietUninstallString) ? info.QuietUninstallString : info.UninstallString;
            if (string.IsNullOrEmpty(command))
                return;

            var type = GetUninstallerType(command);
            switch (type)
            {
                case UninstallerType.Msi:
                    // /i becomes /x, so an install command line uninstalls instead, and /qn is
                    // appended unless it is already present. Example: msiexec.exe /I{id} becomes
                    // msiexec.exe /x{id} /qn.
                    command = command.Replace("/i", "/x").Replace("/I", "/x");
                    if (command.IndexOf("/qn") < 0)
                        command = command + " /qn";
                    break;
                case UninstallerType.Inno:
                    // /SILENT or /silent is raised to /VERYSILENT, which is appended when missing.
                    // Other casings such as /Silent are left as they are, and /VERYSILENT is added
                    // after them.
                    command = command.Replace("/SILENT", "/VERYSILENT").Replace("/silent", "/VERYSILENT");
                    if (command.IndexOf("/VERYSILENT") < 0)
                        command = command + " /VERYSILENT";
                    break;
                default:
                    break;
            }

            Logger.LogInfo($"Uninstalling: {info.DisplayName} {info.DisplayVersion} with command: {command}");
            AppUtils.ExecuteCommandSync(command);
        }

        static UninstallerType GetUninstallerType(string command)
        {
            // msiexec is tested first, so a command that names both programs is treated as MSI.
            if (command.IndexOf(MsiUninstaller, StringComparison.OrdinalIgnoreCase) >= 0)
                return UninstallerType.Msi;

            if (command.IndexOf(InnoUninstaller, StringComparison.OrdinalIgnoreCase) >= 0)
                return UninstallerType.Inno;

            return UninstallerType.Other;
        }

        enum UninstallerType
        {
            Other, Msi, Inno
        }
    }
}
