/*
 * Pairs a project's partner scientist record with that scientist's lot id and basic data.
 */
using LanriZa.ProjectModule.Models;
using LanriZa.ScientistModule;

namespace LanriZa.Portal.Preview.Models.Project
{
    public class ProjectPartnerScientistPreview
    {
        public ProjectPartnerScientist ProjectPartnerScientist { get; set; }
        public int ScientistLotId { get; set; }
        public ScientistBasic ScientistBasic { get; set; }
    }
}
