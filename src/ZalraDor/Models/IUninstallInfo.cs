/*
 * Contract for an item that reports which paths to clean up, given the run's parameters.
 */
using ZalraDor.Helpers;
using System.Collections.Generic;

namespace ZalraDor.Models
{
    interface IUninstallInfo
    {
        IEnumerable<string> GetCleanUpPaths(Parameters parameters);
    }
}
