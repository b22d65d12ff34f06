/*
 * Carries one partner organization of a project between layers: its research type, a commit
 * reference marked IsCommit, primary and Alt texts for name and position, and the state and
 * initial part id matching the two implemented interfaces.
 */
using AbInfrastructure.EntityData.Models;
using AbInfrastructure.Register;
using LanriZa.Application.Interfaces;
using LanriZa.Infrastructure.Attributes;
using LanriZa.Infrastructure.Dtos;
using LanriZa.Lots.OrganizationModule.Enums;
using LanriZa.OrganizationModule.Dtos;
using LanriZa.OrganizationModule.Models;
using System.Data.Entity;

namespace LanriZa.ProjectModule.Models
{
    public class ProjectPartnerOrganizationDto : IApplicationInitialPartId, IApplicationState
    {
        public OrganizationRndType OrganizationRndType { get; set; }

        [IsCommit]
        public CommitDto OrganizationCommit { get; set; }

        public string PartnerOrganization { get; set; }

        public string PartnerOrganizationAlt { get; set; }

        public string Position { get; set; }

        public string PositionAlt { get; set; }

        /// <summary>
        /// State and InitialPartId are both nullable and both marked SkipUpdate.
        /// </summary>
        [SkipUpdate]
        public PartState? State { get; set; }

        [SkipUpdate]
        public int? InitialPartId { get; set; }
    }
}
