/*
 * Stored e-mail template: Subject and Body hold template text that CreateEmailService either
 * renders with Razor or copies as is. The static strings are the Alias values that service uses to
 * look the types up.
 */
using AbInfrastructure.EntityData.Models;
using LanriZa;
using LanriZa.Infrastructure.Configuration;
using LanriZa.Lots.OrganizationModule.Models.Parts;

namespace LanriZa.Infrastructure.EmailSender
{
    public class EmailType : Entity
    {
        public string Name { get; set; }
        public string Alias { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }

        public static string UserPasswordCodeEmailType = "UserPasswordCodeEmail";
        public static string GroupModificationDeclined = "GroupModificationDeclined";
        public static string ApplicationWithCode = "ApplicationWithCode";
        public static string NotFinishedGroupModification = "NotFinishedGroupModification";

        public static string NewSpecialityCreated = "NewSpecialityCreated";
    }
}
