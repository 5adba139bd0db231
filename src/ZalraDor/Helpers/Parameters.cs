/*
 * Holds the command-line options that Main fills in for the cleanup steps.
 */
namespace ZalraDor.Helpers
{
    class Parameters
    {
        public bool KeepUserSettings { get; set; }

        public string[] CleanUpAppNames { get; set; }

        public string KeepPortalName { get; set; }
    }
}
