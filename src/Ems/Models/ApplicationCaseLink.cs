/*
 * Links an EMS document to an optional lot commit and the user who made the link, with per-lot
 * user rows beneath it.
 */
using AbInfrastructure.EntityData.Models;
using LanriZa.Ems.Enums;
using LanriZa.Integrations.EmsIntegration;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace LanriZa.Ems.Models
{
    public class ApplicationCaseLink : Entity
    {
        public int DocId { get; set; }
        /// <summary>
        /// Because these properties are NotMapped, Entity Framework stores only DocId and UserId
        /// here, and Doc, User, DocType and LotInformation must be filled in by code after loading.
        /// </summary>
        [NotMapped]
        public Doc Doc { get; set; }
        public int? CommitId { get; set; }
        public LotTypeEnum? LotType { get; set; }
        public System.DateTime? CreateDate { get; set; }
        public int UserId { get; set; }
        [NotMapped]
        public User User { get; set; }
        [NotMapped]
        public DocType DocType { get; set; }
        [NotMapped]
        public LotInformation LotInformation { get; set; }

        public ICollection<ApplicationCaseLinkUser> ApplicationCaseLinkUsers { get; set; }

        /// <summary>
        /// Starts with an empty user list so rows can be added right away.
        /// </summary>
        public ApplicationCaseLink()
        {
            ApplicationCaseLinkUsers = new List<ApplicationCaseLinkUser>();
        }
    }
}
