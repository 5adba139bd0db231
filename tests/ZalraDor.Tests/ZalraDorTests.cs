/*
 * Runs the tool against Mono's file-backed registry and a temporary folder. Each test builds
 * uninstall entries, user profiles and folders, calls Main or one helper, and then checks the
 * registry, the folders and a shared log. Uninstallers are shell scripts that append their own
 * file name and arguments to that log, so the expected text shows which command ran with which
 * quiet switch, in order. The constructor wipes the whole HKLM SOFTWARE tree and every HKU subkey,
 * so it refuses to start unless MONO_REGISTRY_PATH is set.
 */
using ZalraDor.Helpers;
using ZalraDor.Models;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace ZalraDor.Tests
{
    // Each test empties the registry folder that MONO_REGISTRY_PATH names, and works in a folder of its own.
    public class ZalraDorTests : IDisposable
    {
        /// <summary>
        /// Relative to a hive, so the same path serves HKLM directly and HKU after a SID prefix.
        /// </summary>
        const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\";
        const string RunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        const string ProfileList = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\";
        /// <summary>
        /// Begins with a backslash so it can be appended straight after a SID or .DEFAULT.
        /// </summary>
        const string ShellFolders = @"\Software\Microsoft\Windows\CurrentVersion\Explorer\User Shell Folders";
        /// <summary>
        /// xUnit builds a new instance for each test, and the GUID gives each one its own folder.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), "zalrador-" + Guid.NewGuid().ToString("N"));

        public ZalraDorTests()
        {
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH")))
                throw new InvalidOperationException("MONO_REGISTRY_PATH must name a registry folder made for the tests.");

            // The false argument keeps a missing tree from throwing on a first run.
            Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE", false);
            foreach (var name in Registry.Users.GetSubKeyNames())
                Registry.Users.DeleteSubKeyTree(name, false);
            Directory.CreateDirectory(root);
        }

        public void Dispose()
        {
            // Recursive, so the log, the scripts and any folders the test made all go.
            Directory.Delete(root, true);
        }

        [Fact]
        public void Start_RemovesEveryPortalButTheKeptOne()
        {
            var install = Folder("portal");
            var uninstaller = Recorder("portal/unins000.exe");
            // A machine-wide install whose unins000.exe uninstaller is given /SILENT; the log
            // below expects /VERYSILENT instead.
            SetValues(Registry.LocalMachine, UninstallKey + "bridemexportal", "DisplayName", "BrideMex Portal", "InstallLocation", install, "UninstallString", $"\"{uninstaller}\" /SILENT");
            // The per-user entry this run keeps; --keep names it in capitals, so the match ignores
            // case.
            SetValues(Registry.Users, @"S-1-5-21-1\" + UninstallKey + "Acme", "DisplayName", "Acme Portal", "Publisher", "BrideMex", "HelpLink", "https://www.bridemex.com");
            // It is removed only because --app names it.
            SetValues(Registry.Users, @"S-1-5-21-1\" + UninstallKey + "Other", "DisplayName", "Other App", "UninstallString", Recorder("other.exe"));
            // Default Roaming folder, Local folder and the kept portal's Roaming folder; with
            // --keep-user-settings only the Local one is expected to go.
            var folders = new[] { "Roaming/BrideMex Portal", "Local/bridemexportal", "Roaming/Acme Portal" }.Select(f => Folder("users/S-1-5-21-1/" + f)).ToArray();
            AddProfile("S-1-5-21-1");

            Assert.Equal(0, Program.Main(new[] { "--app", "Other App", "--keep", "ACME PORTAL", "--keep-user-settings" }));

            // Exactly two commands ran: the kept entry had no uninstaller run, and /SILENT became
            // /VERYSILENT.
            Assert.Equal("unins000.exe /VERYSILENT\nother.exe\n", Log);
            // The script deletes nothing, so this checks that the tool removes the install folder
            // itself.
            Assert.False(Directory.Exists(install));
            Assert.False(Exists(Registry.LocalMachine, UninstallKey + "bridemexportal"));
            Assert.False(Exists(Registry.Users, @"S-1-5-21-1\" + UninstallKey + "Other"));
            Assert.True(Exists(Registry.Users, @"S-1-5-21-1\" + UninstallKey + "Acme"));
            Assert.Equal(new[] { true, false, true }, folders.Select(Directory.Exists));
        }

        [Fact]
        public void Start_WithUnknownOptionOrMissingName_TouchesNothing()
        {
            SetValues(Registry.LocalMachine, UninstallKey + "bridemexportal", "DisplayName", "BrideMex Portal");

            // Each call must fail and leave the entry: an unknown option, --keep without a name,
            // and a --keep name no portal has.
            Assert.NotEqual(0, Program.Main(new[] { "--bogus" }));
            Assert.NotEqual(0, Program.Main(new[] { "--keep" }));
            Assert.NotEqual(0, Program.Main(new[] { "--keep", "Beta Portal" }));

            Assert.True(Exists(Registry.LocalMachine, UninstallKey + "bridemexportal"));
        }

        [Fact]
        public void GetPortalsFromRegistry_ReadsThePortalsKey()
        {
            SetValues(Registry.LocalMachine, UninstallKey + "bridemexportal", "DisplayName", "BrideMex Portal", "InstallLocation", @"C:\Portal", "QuietUninstallString", "quiet");

            var portal = Assert.Single(RegistryHelper.GetPortalsFromRegistry(new Parameters()));

            Assert.Equal(@"C:\Portal", portal.InstallLocation);
            Assert.Equal("quiet", portal.QuietUninstallString);
            // RegistryKey holds the full path including the hive name, compared here without case.
            Assert.Equal(@"HKEY_LOCAL_MACHINE\" + UninstallKey + "bridemexportal", portal.RegistryKey, ignoreCase: true);
        }

        [Fact]
        public void GetPortalsFromRegistry_MatchesByTheRules()
        {
            // A folder holding the client executable; "no client" points at a folder without it
            // and is expected to be left out.
            var client = Folder("apps/bridemex");
            File.WriteAllText(Path.Combine(client, "BrideMex.Client.exe"), "");
            // The installer folder for the first Machine-Wide Installer entry; the second entry
            // has no such folder and is expected to be left out.
            File.WriteAllText(Path.Combine(Folder("Acme Installer"), "bridemexportal.exe"), "");
            // Each entry's key name is its display name, and HKU entries go under one SID.
            void Add(RegistryKey hive, string name, params string[] values) =>
                SetValues(hive, (hive == Registry.Users ? @"S-1-5-21-1\" : "") + UninstallKey + name, new[] { "DisplayName", name }.Concat(values).ToArray());
            Add(Registry.LocalMachine, "bridemexportal");
            Add(Registry.LocalMachine, "BrideMex Portal");
            Add(Registry.LocalMachine, "local folder", "InstallLocation", @"C:\Users\a\AppData\Local\bridemexportal\");
            Add(Registry.LocalMachine, "program folder", "InstallLocation", @"C:\Program Files\BrideMex Portal");
            Add(Registry.LocalMachine, "client", "InstallLocation", client);
            Add(Registry.LocalMachine, "no client", "InstallLocation", Folder("other/bridemex"));
            Add(Registry.LocalMachine, "Acme Machine-Wide Installer");
            Add(Registry.LocalMachine, "Beta Machine-Wide Installer");
            // Per-user entries with the right publisher: a help or about link or version 4.2 gets
            // in, while the HUD entry, version 3.2 and a different publisher are expected out.
            Add(Registry.Users, "help link", "Publisher", "BrideMex", "HelpLink", "https://www.bridemex.com");
            Add(Registry.Users, "about link", "Publisher", "BrideMex", "URLInfoAbout", "https://www.bridemex.com");
            Add(Registry.Users, "BrideMex HUD", "Publisher", "BrideMex", "HelpLink", "https://www.bridemex.com");
            Add(Registry.Users, "version 4", "Publisher", "BrideMex", "DisplayVersion", "4.2");
            Add(Registry.Users, "version 3", "Publisher", "BrideMex", "DisplayVersion", "3.2");
            // No portal fields at all; it is expected only because CleanUpAppNames lists it.
            Add(Registry.Users, "Other App");
            Add(Registry.Users, "Unrelated", "Publisher", "Someone", "HelpLink", "https://www.bridemex.com");

            // Program Files is empty under Mono: the Machine-Wide Installer's folder is looked for in the working folder.
            var workingFolder = Environment.CurrentDirectory;
            Environment.CurrentDirectory = root;
            var portals = RegistryHelper.GetPortalsFromRegistry(new Parameters { CleanUpAppNames = new[] { "Other App" } });
            // Restored at once so later tests start from the usual working folder.
            Environment.CurrentDirectory = workingFolder;

            // The ordinal sort puts capitals before lowercase, hence "Other App" ahead of "about
            // link".
            Assert.Equal(
                new[] { "Acme Machine-Wide Installer", "BrideMex Portal", "Other App", "about link", "bridemexportal", "client", "help link", "local folder", "program folder", "version 4" },
                portals.Select(p => p.DisplayName).OrderBy(n => n, StringComparer.Ordinal));
        }

        [Fact]
        public void CleanUpPortalInRegistry_UninstallsKillsAndDeletes()
        {
            var install = Folder("portal");
            var app = Path.Combine(install, "App.exe");
            // A copy of sleep started from the install folder gives a running program there for
            // the cleanup to stop.
            File.Copy("/bin/sleep", app);
            var running = Process.Start(app, "60");
            SetValues(Registry.LocalMachine, UninstallKey + "bridemexportal", "InstallLocation", install, "UninstallString", $"\"{Recorder("portal/unins000.exe")}\" /SILENT");

            Uninstaller.CleanUpPortalInRegistry(RegistryHelper.GetPortalsFromRegistry(new Parameters()).Single(), new Parameters());

            Assert.Equal("unins000.exe /VERYSILENT\n", Log);
            // The script stops nothing, so the process ending within five seconds comes from the
            // cleanup.
            Assert.True(running.WaitForExit(5000));
            Assert.False(Directory.Exists(install));
            Assert.False(Exists(Registry.LocalMachine, UninstallKey + "bridemexportal"));
        }

        [Fact]
        public void CleanUpPortalInRegistry_MakesTheUninstallCommandQuiet()
        {
            var msi = Recorder("msiexec.exe");
            var inno = Recorder("unins000.exe");
            var other = Recorder("other.exe");

            foreach (var portal in new[]
            {
                new PortalRegistryInfo { UninstallString = $"\"{msi}\" /I{{A}}" },
                new PortalRegistryInfo { UninstallString = $"\"{inno}\"" },
                new PortalRegistryInfo { UninstallString = $"\"{other}\" /S" },
                new PortalRegistryInfo { UninstallString = $"\"{other}\" loud", QuietUninstallString = $"\"{other}\" quiet" },
            })
                Uninstaller.CleanUpPortalInRegistry(portal, new Parameters());

            // msiexec /I{A} becomes /x{A} /qn; a bare unins000.exe gains /VERYSILENT; an unknown
            // program with /S keeps it; and QuietUninstallString wins over UninstallString.
            Assert.Equal("msiexec.exe /x{A} /qn\nunins000.exe /VERYSILENT\nother.exe /S\nother.exe quiet\n", Log);
        }

        [Fact]
        public void DeleteAutoStart_RemovesOnlyRunValuesInsideTheInstallFolder()
        {
            // A quoted path with arguments, another casing, a sibling folder sharing the prefix,
            // and an unrelated folder; only the first two lie inside C:\Portal\.
            SetValues(Registry.LocalMachine, RunKey, "Inside", @"""C:\Portal\App.exe"" --hidden", "Case", @"c:\portal\sub\x.exe", "Sibling", @"C:\Portal2\App.exe", "Other", @"C:\Other\App.exe");

            RegistryHelper.DeleteAutoStart(new PortalRegistryInfo { InstallLocation = @"C:\Portal\" });

            using (var key = Registry.LocalMachine.OpenSubKey(RunKey))
                Assert.Equal(new[] { "Other", "Sibling" }, key.GetValueNames().OrderBy(n => n));
        }

        [Fact]
        public void GetUserProfiles_ReadsTheShellFolders()
        {
            var profile = AddProfile("S-1-5-21-1");

            var user = Assert.Single(RegistryHelper.GetUserProfiles());

            Assert.Equal("S-1-5-21-1", user.Sid, ignoreCase: true);
            // %USERPROFILE% is expanded to the profile folder, so "%USERPROFILE%/Roaming" becomes
            // profile + "/Roaming".
            Assert.Equal(profile + "/Roaming", user.AppData);
            Assert.Equal(profile + "/Start Menu/Programs/Startup", user.Startup);
        }

        [Fact]
        public void GetUserProfiles_SkipsIncompleteProfilesAndFallsBackToDefault()
        {
            // partial gets FullProfile 0, unloaded loses its load time, and gone loses its folder;
            // each is expected to be skipped.
            AddProfile("partial");
            AddProfile("unloaded");
            Directory.Delete(AddProfile("gone"));
            var fallback = AddProfile("fallback");
            using (var key = Registry.LocalMachine.OpenSubKey(ProfileList + "partial", true))
                key.SetValue("FullProfile", 0, RegistryValueKind.DWord);
            using (var key = Registry.LocalMachine.OpenSubKey(ProfileList + "unloaded", true))
                key.DeleteValue("LocalProfileLoadTimeLow");
            // Without its own HKU key, fallback takes its shell folders from .DEFAULT, yet
            // %USERPROFILE% still becomes its own profile.
            Registry.Users.DeleteSubKeyTree("fallback");
            SetValues(Registry.Users, ".DEFAULT" + ShellFolders, "AppData", "%USERPROFILE%/Default", "Local AppData", "/local");

            var user = Assert.Single(RegistryHelper.GetUserProfiles());

            Assert.Equal(fallback + "/Default", user.AppData);
            // A value without %USERPROFILE% is taken as written.
            Assert.Equal("/local", user.LocalAppData);
        }

        [Fact]
        public void GetPortalsFromUserFolders_FindsEachUsersLeftovers()
        {
            var info = Leftovers();

            // The other portal's Roaming folder counts as branded, the default portal's as
            // FolderInAppData, and the third portal has no folder.
            Assert.Equal(new[] { root + "/users/alice/Roaming/Acme Portal" }, info.BrandedFoldersInAppData);
            Assert.Equal(root + "/users/alice/Roaming/BrideMex Portal", info.FolderInAppData);
            Assert.Equal(root + "/users/alice/Local/bridemexportal", info.FolderInLocalAppData);
            // No .lnk files were made, so no shortcuts are found.
            Assert.Empty(info.Shortcuts);
        }

        [Fact]
        public void CleanUpPortalInAppData_DeletesTheUsersFolders()
        {
            var info = Leftovers();

            // No keep and no settings flag, so every leftover folder is expected to go.
            Uninstaller.CleanUpPortalInAppData(info, new Parameters(), null);

            Assert.DoesNotContain(info.BrandedFoldersInAppData.Concat(new[] { info.FolderInAppData, info.FolderInLocalAppData }), Directory.Exists);
        }

        [Fact]
        public void CleanUpPortalInAppData_KeepsUserSettingsWhenAsked()
        {
            var info = Leftovers();

            Uninstaller.CleanUpPortalInAppData(info, new Parameters { KeepUserSettings = true }, null);

            // The default portal's Roaming folder stays, while the Local one goes anyway.
            Assert.True(Directory.Exists(info.FolderInAppData));
            Assert.False(Directory.Exists(info.FolderInLocalAppData));
        }

        [Fact]
        public void CleanUpPortalInAppData_RemovesEmptiedStartMenuFolderButNotStartup()
        {
            // Shortcuts in the portal's own Start Menu folder, in Startup, in a shared folder and
            // on the Desktop.
            var shortcuts = new[] { "Start Menu/Programs/BrideMex/Portal.lnk", "Start Menu/Programs/Startup/Portal.lnk", "Start Menu/Programs/Shared/Portal.lnk", "Desktop/Portal.lnk" }
                .Select(s => new FileInfo(Path.Combine(Folder(Path.GetDirectoryName(s)), "Portal.lnk"))).ToArray();
            // Create makes empty files; Dispose closes the handles so they can be deleted.
            Array.ForEach(shortcuts, s => s.Create().Dispose());
            // A second file keeps the shared folder from becoming empty.
            File.WriteAllText(Path.Combine(root, "Start Menu/Programs/Shared/Other.lnk"), "");

            Uninstaller.CleanUpPortalInAppData(new PortalAppDataInfo { StartMenu = root + "/Start Menu", Shortcuts = shortcuts }, new Parameters(), null);

            Assert.DoesNotContain(shortcuts, s => File.Exists(s.FullName));
            // Only the portal's own folder, once emptied, goes; Startup stays though empty, the
            // shared folder still holds a file, and Desktop stays.
            Assert.Equal(new[] { false, true, true, true }, shortcuts.Select(s => s.Directory.Exists));
        }

        /// <summary>
        /// Two profiles, but only alice has folders, so exactly one result is expected and
        /// Assert.Single fails otherwise.
        /// </summary>
        PortalAppDataInfo Leftovers()
        {
            AddProfile("alice");
            AddProfile("bob");
            foreach (var folder in new[] { "Roaming/BrideMex Portal", "Roaming/Acme Portal", "Local/bridemexportal" })
                Folder("users/alice/" + folder);
            var portals = new[] { "BrideMex Portal", "Acme Portal", "Beta Portal" }.Select(n => new PortalRegistryInfo { DisplayName = n }).ToList();

            return Assert.Single(RegistryHelper.GetPortalsFromUserFolders(portals, RegistryHelper.GetUserProfiles()));
        }

        // A full, loaded profile whose User Shell Folders start with %USERPROFILE%.
        string AddProfile(string sid)
        {
            var profile = Folder("users/" + sid);
            using (var key = Registry.LocalMachine.CreateSubKey(ProfileList + sid))
            {
                key.SetValue("ProfileImagePath", profile);
                key.SetValue("FullProfile", 1, RegistryValueKind.DWord);
                key.SetValue("LocalProfileLoadTimeLow", 1, RegistryValueKind.DWord);
            }
            // The values keep %USERPROFILE% unexpanded, so the reader must put in the profile
            // path.
            SetValues(Registry.Users, sid + ShellFolders, "AppData", "%USERPROFILE%/Roaming", "Local AppData", "%USERPROFILE%/Local", "Desktop", "%USERPROFILE%/Desktop",
                "Start Menu", "%USERPROFILE%/Start Menu", "Startup", "%USERPROFILE%/Start Menu/Programs/Startup");
            return profile;
        }

        // An uninstaller that writes its name and arguments to the log.
        string Recorder(string path)
        {
            var file = Path.Combine(root, path);
            // Appends "name args" to root/log; basename drops the folder so the expected log text
            // does not depend on root.
            File.WriteAllText(file, $"#!/bin/sh\necho $(basename \"$0\") \"$@\" >> '{root}/log'\n");
            // Waited for so the script is executable before anything runs it.
            Process.Start("chmod", $"+x '{file}'").WaitForExit();
            return file;
        }

        /// <summary>
        /// Throws if no uninstaller ran, since the log file is made by the first script that writes
        /// to it.
        /// </summary>
        string Log => File.ReadAllText(Path.Combine(root, "log"));

        string Folder(string path)
        {
            // Also makes missing parent folders and returns the full path that the assertions
            // compare.
            return Directory.CreateDirectory(Path.Combine(root, path)).FullName;
        }

        static void SetValues(RegistryKey hive, string path, params string[] namesAndValues)
        {
            // Arguments come as name, value pairs; CreateSubKey opens an existing key, so repeated
            // calls add values to it.
            using (var key = hive.CreateSubKey(path))
                for (var i = 0; i < namesAndValues.Length; i += 2)
                    key.SetValue(namesAndValues[i], namesAndValues[i + 1]);
        }

        static bool Exists(RegistryKey hive, string path)
        {
            // OpenSubKey gives null for a key that does not exist.
            using (var key = hive.OpenSubKey(path))
                return key != null;
        }
    }
}
