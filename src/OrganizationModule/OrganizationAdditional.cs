/*
 * Holds an organization's additional description: activity description and keywords, each with an
 * Alt companion, plus link rows to research-area and kid-code nomenclature items. Each link row
 * points back through OrganizationAdditionalId and keeps a nullable id beside its navigation
 * property. The DTOs mirror these shapes, carrying the nomenclature DTOs marked [NomenclatureCode]
 * instead of ids. The parent DTO also carries a nullable PartState.
 */
using System.Collections.Generic;
using AbInfrastructure.EntityData.Models;
using AbInfrastructure.Register;
using LanriZa.Application.Interfaces;
using LanriZa.Infrastructure.Attributes;
using LanriZa.Nomenclatures.Models;

namespace LanriZa.OrganizationModule
{
    public class OrganizationResearchArea : Entity
    {
        public int OrganizationAdditionalId { get; set; }
        /// <summary>
        /// Nullable, so a link row can exist without a chosen research area.
        /// </summary>
        public int? ResearchAreaId { get; set; }
        [SkipUpdate]
        public ResearchArea ResearchArea { get; set; }
    }

    public class OrganizationResearchAreaDto
    {
        [NomenclatureCode]
        public ResearchAreaDto ResearchArea { get; set; }
    }

    public class OrganizationKidCode : Entity
    {
        public int OrganizationAdditionalId { get; set; }
        public int? KidCodeId { get; set; }
        [SkipUpdate]
        public KidCode KidCode { get; set; }
    }

    public class OrganizationKidCodeDto
    {
        [NomenclatureCode]
        public KidCodeDto KidCode { get; set; }
    }
    public class OrganizationAdditional : Entity
    {
        
        public string ActivityDescription { get; set; }
        public string ActivityDescriptionAlt { get; set; }
        public string KeyWords { get; set; }
        public string KeyWordsAlt { get; set; }
        public ICollection<OrganizationKidCode> OrganizationKidCodes { get; set; }
        public ICollection<OrganizationResearchArea> OrganizationResearchAreas { get; set; }

        /// <summary>
        /// Both collections start as empty lists, so a new instance can have links added without
        /// null checks.
        /// </summary>
        public OrganizationAdditional() {
            OrganizationKidCodes = new List<OrganizationKidCode>();
            OrganizationResearchAreas = new List<OrganizationResearchArea>();
        }
    }

    public class OrganizationAdditionalDto : IApplicationState
    {

        public string ActivityDescription { get; set; }
        public string ActivityDescriptionAlt { get; set; }
        public string KeyWords { get; set; }
        public string KeyWordsAlt { get; set; }

        /// <summary>
        /// The DTO has no constructor, so unlike the entity these collections are null until
        /// assigned.
        /// </summary>
        public ICollection<OrganizationKidCodeDto> OrganizationKidCodes { get; set; }
        public ICollection<OrganizationResearchAreaDto> OrganizationResearchAreas { get; set; }

        [SkipUpdate]
        public PartState? State { get; set; }
    }
}
