/*
 * Transfers a ProjectTeamScientist to and from clients, with a CommitDto marked IsCommit for the
 * scientist instead of the lot id, plus a PartState and an initial part id, both marked
 * SkipUpdate, for IApplicationState and IApplicationInitialPartId.
 */
using AbInfrastructure.EntityData.Models;
using AbInfrastructure.Register;
using LanriZa.Application.Interfaces;
using LanriZa.Infrastructure.Attributes;
using LanriZa.Infrastructure.Dtos;

namespace LanriZa.ProjectModule.Models
{
    public class ProjectTeamScientistDto : IApplicationInitialPartId, IApplicationState
    {
        public bool IsRND { get; set; }
        [IsCommit]
        public CommitDto ScientistCommit { get; set; }
        public string TeamScientist { get; set; }
        public string TeamScientistAlt { get; set; }
        public string Position { get; set; }
        public string PositionAlt { get; set; }

        [SkipUpdate]
        public PartState? State { get; set; }
        [SkipUpdate]
        public int? InitialPartId { get; set; }
    }
}
