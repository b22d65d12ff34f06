/*
 * Entity carrying a user's id, username, full name, notes, email, active and locked flags and a
 * UserType string, plus five string constants such as RndUser and EmsUser.
 */
using AbInfrastructure.EntityData.Models;

namespace LanriZa.Integrations.EmsIntegration
{
    public class User : Entity
    {
        public int UserId { get; set; }
        public string Username { get; set; }
        public string Fullname { get; set; }
        public string Notes { get; set; }
        public string Email { get; set; }
        public bool IsActive { get; set; }
        public string UserType { get; set; }
        public bool IsLocked { get; set; }

        /// <summary>
        /// Because these are const, their values are compiled into any calling assembly, so
        /// changing one means rebuilding the callers.
        /// </summary>
        public const string RndUser = "rndUser";
        public const string RndSpecialityUser = "rndSpecialityUser";
        public const string EmsUser = "emsUser";
        public const string RasUser = "rasUser";
        public const string RasOfficialUser = "rasOfficialUser";
    }
}
