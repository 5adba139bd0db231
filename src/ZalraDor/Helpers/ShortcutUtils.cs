/*
 * Resolves a .lnk file to the path it launches, trying Windows Installer first and falling back to
 * the shell shortcut object. An advertised MSI shortcut stores a product and a component rather
 * than a plain path. ResolveMsiShortcut asks msi.dll for that component's installed location and
 * returns it only when the component is installed locally. Any other state gives null, and the
 * shell object is used instead.
 */
using IWshRuntimeLibrary;
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace ZalraDor.Helpers
{
    public static class ShortcutUtils
    {
        public static string GetTargetPath(string filePath)
        {
            return ResolveMsiShortcut(filePath) ?? ResolveShortcut(filePath);
        }

        static string ResolveShortcut(string filePath)
        {
            // Creates the COM object registered under this class id and uses it through the
            // WshShell interface; calling CreateShortcut on an existing .lnk loads it.
            var type = Type.GetTypeFromCLSID(Guid.Parse("72C24DD5-D70A-438B-8A42-98424B88AFB8"));
            var shell = (WshShell)Activator.CreateInstance(type);

            try
            {
                var shortcut = (IWshShortcut)shell.CreateShortcut(filePath);
                return shortcut.TargetPath;
            }
            catch (COMException cex)
            {
                Logger.LogWarn($"Failed to find target path for the shortcut {filePath}. {cex.Message}");
                return null;
            }
        }

        static string ResolveMsiShortcut(string file)
        {
            var product = new StringBuilder(NativeMethods.MaxGuidLength + 1);
            var feature = new StringBuilder(NativeMethods.MaxFeatureLength + 1);
            var component = new StringBuilder(NativeMethods.MaxGuidLength + 1);
            // The return code is ignored. For a shortcut that is not an MSI shortcut the buffers
            // stay empty, and unless MsiGetComponentPath then reports Local, null is returned.
            NativeMethods.MsiGetShortcutTarget(file, product, feature, component);

            // length is passed by reference and holds the buffer size in characters on entry; any
            // state other than Local, including one caused by a path that does not fit, gives
            // null.
            var length = NativeMethods.MaxPathLength;
            var fullpath = new StringBuilder(length);

            var state = NativeMethods.MsiGetComponentPath(product.ToString(), component.ToString(), fullpath, ref length);
            if (state != NativeMethods.InstallState.Local)
                return null;
            return fullpath.ToString();
        }

        /// <summary>
        ///     Provides bridge to MSI (Windows Installer) functions.
        /// </summary>
        private class NativeMethods
        {
            [DllImport("msi.dll", CharSet = CharSet.Auto)]
            public static extern uint MsiGetShortcutTarget(string targetFile, StringBuilder productCode,
                StringBuilder featureID, StringBuilder componentCode);

            // The function returns the full path for an installed component. 
            [DllImport("msi.dll", CharSet = CharSet.Auto)]
            public static extern InstallState MsiGetComponentPath(string productCode, string componentCode,
                StringBuilder componentPath, ref int componentPathBufferSize);

            // Specifies installation state values.
            public enum InstallState
            {
                NotUsed = -7,
                BadConfig = -6,
                Incomplete = -5,
                SourceAbsent = -4,
                MoreData = -3,
                InvalidArg = -2,
                Unknown = -1,
                Broken = 0,
                Advertised = 1,
                Removed = 1,
                Absent = 2,
                Local = 3,
                Source = 4,
                Default = 5
            }

            public const int MaxFeatureLength = 38;

            /// <summary>
            /// 38 characters is the length of a braced GUID; the extra one character added by
            /// callers leaves room for the terminator.
            /// </summary>
            public const int MaxGuidLength = 38; // enough for GUIDs and feature names.

            // Maximum Length of a path (plus drive letter + NULL terminator) in an MSI package.
            public const int MaxPathLength = 1024;
        }
    }
}
