/*
 * Gathers one user's leftover folders and shortcut files and chooses which shortcuts to delete.
 */
using ZalraDor.Helpers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ZalraDor.Models
{
    class PortalAppDataInfo
    {
        public string[] BrandedFoldersInAppData { get; set; }

        public string FolderInAppData { get; set; }

        public string FolderInLocalAppData { get; set; }

        public string Desktop { get; set; }

        public string StartMenu { get; set; }

        public string Startup { get; set; }

        public FileInfo[] Shortcuts { get; set; }

        public IEnumerable<FileInfo> GetShortcutsToBeDeleted(PortalRegistryInfo keep)
        {
            if (string.IsNullOrEmpty(keep?.InstallLocation))
                return Shortcuts;

            // The added backslash keeps a sibling from matching: with C:\Portal kept, a target in
            // C:\Portal2 is still deleted.
            var keepFolder = keep.InstallLocation.TrimEnd('\\') + @"\";
            // A null target path compares as not true, so that shortcut is deleted.
            return Shortcuts.Where(s => ShortcutUtils.GetTargetPath(s.FullName)?.StartsWith(keepFolder, StringComparison.OrdinalIgnoreCase) != true);
        }
    }
}
