/*
 * Describes one team member of a project: an RND flag, an optional scientist lot id, and name and
 * position text, each with an Alt version.
 */
using AbInfrastructure.EntityData.Models;

namespace LanriZa.ProjectModule.Models
{
    public class ProjectTeamScientist : Entity
    {
        public bool IsRND { get; set; }
        public int? ScientistLotId { get; set; }
        public string TeamScientist { get; set; }
        public string TeamScientistAlt { get; set; }
        public string Position { get; set; }
        public string PositionAlt { get; set; }

    }
}
