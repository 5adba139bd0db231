/*
 * Holds one installed portal as read from an uninstall entry, with its key path and registry view.
 */
using System;

namespace ZalraDor.Models
{
    class PortalRegistryInfo
    {
        /// <summary>
        /// Compared without case, so any casing of this name gives a null BrandedFolderName.
        /// </summary>
        const string DefaultPortalName = "BrideMex Portal";

        public string InstallLocation { get; set; }

        public string DisplayName { get; set; }

        public string DisplayIcon { get; set; }

        public string DisplayVersion { get; set; }

        public string Comments { get; set; }

        public string Publisher { get; set; }

        public string UninstallString { get; set; }

        public string QuietUninstallString { get; set; }

        public string RegistryKey { get; set; }

        public bool Is32BitRegistryView { get; set; }

        // The default portal's AppData folder is FolderInAppData, which --keep-user-settings leaves.
        public string BrandedFolderName => string.Equals(DisplayName, DefaultPortalName, StringComparison.OrdinalIgnoreCase) ? null : DisplayName;
    }
}
