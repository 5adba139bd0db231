/*
 * Removes files and folders, stops running copies of a program and runs shell commands, always
 * logging what it does and turning every exception into a warning. A cleanup built on these calls
 * therefore carries on past items it cannot remove. Deletes log the full path before acting, and a
 * process is killed only when its main module is the exact file given.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace ZalraDor.Helpers
{
    static class AppUtils
    {
        public static void DeleteFile(FileInfo file)
        {
            try
            {
                Logger.LogInfo($"Removing file: {file.FullName}");
                file.Delete();
            }
            catch (Exception ex)
            {
                Logger.LogWarn(ex.Message);
            }
        }

        public static void DeleteDirectory(DirectoryInfo folder, bool recursive)
        {
            try
            {
                Logger.LogInfo($"Removing folder: {folder.FullName}");
                // With recursive false, a folder that still holds entries throws, and the
                // exception is only logged, so the folder stays.
                folder.Delete(recursive);
            }
            catch (Exception ex)
            {
                Logger.LogWarn(ex.Message);
            }
        }

        public static void TryKillRunningProcess(FileInfo file)
        {
            // The name match is only a first filter: for App.exe it yields every process named
            // App, and the path check below keeps those started from this very file.
            foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(file.Name)))
                using (process)
                {
                    try
                    {
                        // A process whose MainModule cannot be read throws into the catch, and the
                        // loop goes on to the next one.
                        if (!string.Equals(process.MainModule?.FileName, file.FullName, StringComparison.OrdinalIgnoreCase))
                            continue;

                        Logger.LogInfo($"Killing process {process.Id}: {file.FullName}");
                        process.Kill();
                        // Waiting means the file is no longer held by that process when the caller
                        // goes on.
                        process.WaitForExit();
                    }
                    catch (Exception ex)
                    {
                        Logger.LogWarn(ex.Message);
                    }
                }
        }

        public static void ExecuteCommandSync(string command)
        {
            try
            {
                // /c makes cmd run the command and then exit, so WaitForExit can return.
                var startInfo = new ProcessStartInfo("cmd.exe", "/c " + command)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                };

                using (var process = Process.Start(startInfo))
                    process.WaitForExit();
            }
            catch (Exception ex)
            {
                Logger.LogWarn(ex.Message);
            }
        }

        public static bool IsEmpty(this DirectoryInfo folder)
        {
            // Any stops at the first entry, so a large folder is not listed in full.
            return !folder.EnumerateFileSystemInfos().Any();
        }
    }
}
