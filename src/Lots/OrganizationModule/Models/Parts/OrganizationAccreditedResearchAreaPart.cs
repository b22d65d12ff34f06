/*
 * Maps an organization's research areas. Each area points to a ResearchArea nomenclature and has
 * accreditation and active flags plus a set of from/to date ranges.
 * OrganizationAccreditedResearchArea and OrganizationAccreditedResearchAreaDate are the stored
 * entities, linked by OrganizationAccreditedResearchAreaId, and the two Dto classes mirror them
 * for transfer. OrganizationAccreditedResearchAreaPart wraps the entity in a Part and supplies a
 * query that eager-loads both the research area and its date ranges.
 */
namespace LanriZa.Lots.OrganizationModule.Models.Parts
{
    using System.Data.Entity;
    using System.Linq;
    using AbInfrastructure.EntityData;
    using AbInfrastructure.EntityData.Models;
    using AbInfrastructure.Register;
    using LanriZa.Application.Interfaces;
    using LanriZa.Infrastructure.Attributes;
    using LanriZa.Nomenclatures.Models;
    using System.Collections.Generic;

    public class OrganizationAccreditedResearchArea : Entity
    {
        public int ResearchAreaId { get; set; }

        [SkipUpdate]
        public ResearchArea ResearchArea { get; set; }

        public bool IsAccredited { get; set; }

        public bool IsActive { get; set; }

        [SkipPropertyCompare]
        public System.DateTime? CreateDate { get; set; }

        [SkipPropertyCompare]
        public System.DateTime? ModifyDate { get; set; }

        public ICollection<OrganizationAccreditedResearchAreaDate> OrganizationAccreditedResearchAreaDates { get; set; }

        /// <summary>
        /// Starts the date collection empty rather than null, so a new entity can take date ranges
        /// straight away.
        /// </summary>
        public OrganizationAccreditedResearchArea()
        {
            this.OrganizationAccreditedResearchAreaDates = new List<OrganizationAccreditedResearchAreaDate>();
        }
    }

    /// <summary>
    /// Carries the research area as a nested ResearchAreaDto rather than an id, and adds State and
    /// InitialPartId, which the entity does not have.
    /// </summary>
    public class OrganizationAccreditedResearchAreaDto : IApplicationInitialPartId, IApplicationState
    {
        [NomenclatureCode]
        public ResearchAreaDto ResearchArea { get; set; }

        public bool IsAccredited { get; set; }

        public bool IsActive { get; set; }

        public System.DateTime? CreateDate { get; set; }

        public System.DateTime? ModifyDate { get; set; }

        public ICollection<OrganizationAccreditedResearchAreaDateDto> OrganizationAccreditedResearchAreaDates { get; set; }

        [SkipUpdate]
        public PartState? State { get; set; }

        [SkipUpdate]
        public int? InitialPartId { get; set; }
    }

    public class OrganizationAccreditedResearchAreaDate : Entity
    {
        public int OrganizationAccreditedResearchAreaId { get; set; }

        [KeyCompareProperty]
        public System.DateTime? FromDate { get; set; }

        [KeyCompareProperty]
        public System.DateTime? ToDate { get; set; }
    }

    public class OrganizationAccreditedResearchAreaDateDto
    {
        public System.DateTime? FromDate { get; set; }

        public System.DateTime? ToDate { get; set; }
    }

    public class OrganizationAccreditedResearchAreaPart : Part<OrganizationAccreditedResearchArea>, IEntityIncludes<OrganizationAccreditedResearchAreaPart>
    {
        /// <summary>
        /// Builds but does not run a query over all parts of this kind; callers can narrow it
        /// further, and each part it yields comes with Entity.ResearchArea and the date collection
        /// loaded.
        /// </summary>
        public IQueryable<OrganizationAccreditedResearchAreaPart> GetAggregateRootIncludes(IDbContext context)
        {
            return context.Set<OrganizationAccreditedResearchAreaPart>().AsQueryable()
                .Include(t => t.Entity.ResearchArea)
                .Include(t => t.Entity.OrganizationAccreditedResearchAreaDates);
        }
    }
}
