/*
 * Holds the free-text part of a scientist record: professional experience and key words in two
 * languages, plus a collection of research areas. The DTO mirrors these fields and adds a State
 * marked SkipUpdate. Unlike the other part DTOs, it implements only IApplicationState and has no
 * InitialPartId.
 */
using LanriZa.Application.Interfaces;
using LanriZa.Infrastructure.Attributes;
using System.Collections.Generic;
using AbInfrastructure.EntityData.Models;
using AbInfrastructure.Register;
using LanriZa.Infrastructure;
using LanriZa.Lots.ScientistModule.Models;
using LanriZa.Portal.PublicSearch.RasDtos;

namespace LanriZa.ScientistModule
{
    public class ScientistOther : Entity
    {
        public string ProfessionalExperience { get; set; }
        public string ProfessionalExperienceAlt { get; set; }
        public string KeyWords { get; set; }
        public string KeyWordsAlt { get; set; }
        public ICollection<ScientistOtherResearchArea> ScientistOtherResearchAreas { get; set; }

        /// <summary>
        /// Starting the collection empty lets new instances add research areas without a null
        /// check.
        /// </summary>
        public ScientistOther()
        {
            ScientistOtherResearchAreas = new List<ScientistOtherResearchArea>();
        }
    }

    public class ScientistOtherDto : IApplicationState
    {
        public string ProfessionalExperience { get; set; }
        public string ProfessionalExperienceAlt { get; set; }
        public string KeyWords { get; set; }
        public string KeyWordsAlt { get; set; }
        public ICollection<ScientistOtherResearchAreaDto> ScientistOtherResearchAreas { get; set; }

        [SkipUpdate]
        public PartState? State { get; set; }
    }
}
