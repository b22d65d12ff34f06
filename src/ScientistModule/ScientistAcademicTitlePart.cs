/*
 * Defines the stored record of a scientist's academic title, the DTO that carries it to and from
 * clients, and the application part that loads it. The entity stores only lot ids for the
 * organization and faculty and keeps the matching commits as unmapped properties. The DTO carries
 * those commits as CommitDto values instead. The part's include query loads the academic title and
 * research area nomenclatures along with the aggregate root.
 */
using AbInfrastructure.EntityData;
using AbInfrastructure.EntityData.Models;
using AbInfrastructure.Register;
using LanriZa.Application.Interfaces;
using LanriZa.Infrastructure.Attributes;
using LanriZa.Infrastructure.Dtos;
using LanriZa.Lots.OrganizationModule.Enums;
using LanriZa.Nomenclatures.Models;
using LanriZa.OrganizationModule;
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity;
using System.Linq;

namespace LanriZa.ScientistModule
{
    /// <summary>
    /// Each relation is held as a nullable id beside a navigation or commit property, so a record
    /// can exist without an organization, faculty, academic title or research area.
    /// </summary>
    public class ScientistAcademicTitle : Entity
    {
        public int? OrganizationLotId { get; set; }
        /// <summary>
        /// NotMapped gives the commit no column and queries do not populate it; only
        /// OrganizationLotId is stored.
        /// </summary>
        [NotMapped]
        public OrganizationCommit OrganizationCommit { get; set; }
        public int? AcademicTitleId { get; set; }
        [SkipUpdate]
        public AcademicTitle AcademicTitle { get; set; }
        public int? OrganizationFacultyLotId { get; set; }
        [NotMapped]
        public OrganizationCommit OrganizationFacultyCommit { get; set; }
        public OrganizationRndType OrganizationRndType { get; set; }
        public string OccupiedAcademicTitleOrganization { get; set; }
        public string OccupiedAcademicTitleOrganizationAlt { get; set; }
        public DateTime? ContractDateSuspension { get; set; }
        public string ContractNumSuspension { get; set; }
        public bool IsCurrent { get; set; }
        public string ContractNum { get; set; }
        public DateTime? ContractDate { get; set; }
        public int? ResearchAreaId { get; set; }
        [SkipUpdate]
        public ResearchArea ResearchArea { get; set; }
        public string AdditionalInformation { get; set; }
        public string Phone { get; set; }
        public string Fax { get; set; }
        public string Email { get; set; }
    }

    /// <summary>
    /// Mirrors the entity field for field, except that lot ids become CommitDto values and both
    /// nomenclatures become DTOs; State and InitialPartId are extra and implement the two
    /// interfaces.
    /// </summary>
    public class ScientistAcademicTitleDto : IApplicationInitialPartId, IApplicationState
    {
        [IsCommit] public CommitDto OrganizationCommit { get; set; }
        [IsCommit] public CommitDto OrganizationFacultyCommit { get; set; }
        [NomenclatureId] public AcademicTitleDto AcademicTitle { get; set; }
        public string ContractNum { get; set; }
        public DateTime? ContractDate { get; set; }
        [NomenclatureCode] public ResearchAreaDto ResearchArea { get; set; }
        [SkipUpdate] public PartState? State { get; set; }
        [SkipUpdate] public int? InitialPartId { get; set; }
        public string Phone { get; set; }
        public string Fax { get; set; }
        public string Email { get; set; }
        public string AdditionalInformation { get; set; }
        public OrganizationRndType OrganizationRndType { get; set; }
        public string OccupiedAcademicTitleOrganization { get; set; }
        public string OccupiedAcademicTitleOrganizationAlt { get; set; }
        public DateTime? ContractDateSuspension { get; set; }
        public string ContractNumSuspension { get; set; }
        public bool IsCurrent { get; set; }

    }

    /// <summary>
    /// Апликационна част за квалификациите на учените.
    /// </summary>
    public class ScientistAcademicTitlePart : Part<ScientistAcademicTitle>, IEntityIncludes<ScientistAcademicTitlePart>
    {
        /// <summary>
        /// Eager-loads the two nomenclature navigations with the part; the commit properties are
        /// unmapped and cannot be included.
        /// </summary>
        public IQueryable<ScientistAcademicTitlePart> GetAggregateRootIncludes(IDbContext context)
            => context.Set<ScientistAcademicTitlePart>().AsQueryable()
                .Include(t => t.Entity.AcademicTitle)
                .Include(t => t.Entity.ResearchArea)
            ;
    }
}
