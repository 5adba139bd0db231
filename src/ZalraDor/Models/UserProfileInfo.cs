/*
 * Holds one user's SID, profile folder and the shell folder paths searched for leftovers.
 */
namespace ZalraDor.Models
{
    class UserProfileInfo
    {
        public string Sid { get; set; }

        public string ProfileImagePath { get; set; }

        public string AppData { get; set; }

        public string LocalAppData { get; set; }

        public string Desktop { get; set; }

        public string StartMenu { get; set; }

        public string Startup { get; set; }
    }
}
