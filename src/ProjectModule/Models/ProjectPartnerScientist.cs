/*
 * Stores one partner scientist of a project as an entity, with an IsRND flag, an optional
 * scientist lot id, and paired primary and Alt texts for name and position.
 */
using AbInfrastructure.EntityData.Models;
using LanriZa.ProjectModule.Dtos;
using System.ComponentModel.DataAnnotations.Schema;

namespace LanriZa.ProjectModule.Models
{
    public class ProjectPartnerScientist : Entity
    {
        public bool IsRND { get; set; }

        public int? ScientistLotId { get; set; }

        public string PartnerScientist { get; set; }

        public string PartnerScientistAlt { get; set; }

        public string Position { get; set; }

        public string PositionAlt { get; set; }
    }
}
