/*
 * Transfer shape for a project's partner scientist. It mirrors the organization DTO but has an
 * IsRND flag in place of the organization type and a ScientistCommit reference marked IsCommit.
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
    public class ProjectPartnerScientistDto : IApplicationInitialPartId, IApplicationState
    {
        public bool IsRND { get; set; }

        [IsCommit]
        public CommitDto ScientistCommit { get; set; }

        public string PartnerScientist { get; set; }

        public string PartnerScientistAlt { get; set; }

        public string Position { get; set; }

        public string PositionAlt { get; set; }

        /// <summary>
        /// State and InitialPartId are nullable and marked SkipUpdate, as in the organization DTO.
        /// </summary>
        [SkipUpdate]
        public PartState? State { get; set; }

        [SkipUpdate]
        public int? InitialPartId { get; set; }
    }
}
