/*
 * Parses the options, finds installed portals in the registry and removes all but an optionally
 * kept one, first through each portal's uninstall entry and then from each user's folders. An
 * unknown option, or --app or --keep without a name after it, prints usage and returns 1 before
 * anything is read. A --keep name that matches no installed portal also returns 1, before anything
 * is removed.
 */
using ZalraDor.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraDor
{
    class Program
    {
        const string Usage = "Usage: ZalraDor.exe [--keep-user-settings] [--app NAME]... [--keep NAME]";

        public static int Main(string[] args)
        {
            var parameters = new Parameters();
            var appNames = new List<string>();
            // i is advanced inside the loop when an option takes a name, so that name is not read
            // again as an option.
            for (var i = 0; i < args.Length; i++)
            {
                if (args[i] == "--keep-user-settings")
                    parameters.KeepUserSettings = true;
                else if (args[i] == "--app" && i + 1 < args.Length)
                    appNames.Add(args[++i]);
                else if (args[i] == "--keep" && i + 1 < args.Length)
                    parameters.KeepPortalName = args[++i];
                else
                {
                    Console.Error.WriteLine(Usage);
                    return 1;
                }
            }
            parameters.CleanUpAppNames = appNames.ToArray();

            var registryPortals = RegistryHelper.GetPortalsFromRegistry(parameters);
            Logger.LogInfo($"Found {registryPortals.Count} portal(s) in the registry");
            // Matched by display name without case, so --keep "my portal" finds "My Portal"; if
            // several share the name, the first is kept.
            var keep = parameters.KeepPortalName == null ? null : registryPortals.FirstOrDefault(p => string.Equals(p.DisplayName, parameters.KeepPortalName, StringComparison.OrdinalIgnoreCase));
            if (parameters.KeepPortalName != null && keep == null)
            {
                Logger.LogWarn($"No installed portal is named {parameters.KeepPortalName}: nothing was removed");
                return 1;
            }
            // A reference comparison; with keep null, every portal found stays in the list to be
            // removed.
            var portals = registryPortals.Where(p => p != keep).ToList();

            var users = RegistryHelper.GetUserProfiles();
            Logger.LogInfo($"Found {users.Length} user profile(s)");
            // Only the portals being removed are passed in, so the kept one is not searched for in
            // user folders.
            var appDataPortals = RegistryHelper.GetPortalsFromUserFolders(portals, users);
            Logger.LogInfo($"Found leftovers of {appDataPortals.Count} user(s)");

            foreach (var portal in portals)
                Uninstaller.CleanUpPortalInRegistry(portal, parameters);

            // keep travels with each user's leftovers; GetShortcutsToBeDeleted takes such a portal
            // to spare shortcuts that point into its install folder.
            foreach (var appDataInfo in appDataPortals)
                Uninstaller.CleanUpPortalInAppData(appDataInfo, parameters, keep);

            Logger.LogInfo("Done");
            return 0;
        }
    }
}
