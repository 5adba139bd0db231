using ZalraDor.Helpers;
using System.Collections.Generic;
using Microsoft.Win32;

namespace ZalraDor.Models
{
    interface IUninstallInfo
    {
        IEnumerable<string> GetCleanUpPaths(Parameters parameters);
    }
}
