/*
 * One user's tie to a lot under a parent ApplicationCaseLink, found through ApplicationCaseLinkId,
 * with a representative state and a link status.
 */
using AbInfrastructure.EntityData.Models;
using LanriZa.Ems.Enums;
using LanriZa.Integrations.EmsIntegration;
using System.ComponentModel.DataAnnotations.Schema;

namespace LanriZa.Ems.Models
{
    public class ApplicationCaseLinkUser
    {
        public int Id { get; set; }
        public int ApplicationCaseLinkId { get; set; }
        public int LotId { get; set; }
        public LotTypeEnum LotType { get; set; }
        public int UserId { get; set; }
        /// <summary>
        /// User and LotInformation are NotMapped, so only UserId and LotId are stored and the
        /// objects have to be attached by code.
        /// </summary>
        [NotMapped]
        public User User { get; set; }
        public AuthorizedRepresentativeStateEnum State { get; set; }
        [NotMapped]
        public LotInformation LotInformation { get; set; }
        public LinkStatus LinkStatus { get; set; }
    }
}
