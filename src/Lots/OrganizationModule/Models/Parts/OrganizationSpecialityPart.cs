/*
 * Models an organization's study programmes. Each OrganizationSpeciality points to optional
 * nomenclatures for speciality, region, statistical institute, research area, educational
 * qualification and educational form, and holds a duration, status flags and a CodeMON value.
 * Three child entity collections hang off it by OrganizationSpecialityId: accreditation date
 * ranges, attached files and languages. The Dto classes mirror the entities for transfer, and
 * OrganizationSpecialityPart wraps the entity in a Part with a query that eager-loads every
 * reference and child collection.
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
    using LanriZa.Nomenclatures;
    using LanriZa.Nomenclatures.Models;
    using System.Collections.Generic;

    public class OrganizationSpeciality : Entity
    {
        public int? SpecialityId { get; set; }

        [SkipUpdate]
        public Speciality Speciality { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// NsiRegion and NationalStatisticalInstitute both point to the
        /// NationalStatisticalInstitute nomenclature but through separate keys, so one row can
        /// reference two different records of it.
        /// </summary>
        public int? NsiRegionId { get; set; }

        [SkipUpdate]
        public NationalStatisticalInstitute NsiRegion { get; set; }

        public int? NationalStatisticalInstituteId { get; set; }

        [SkipUpdate]
        public NationalStatisticalInstitute NationalStatisticalInstitute { get; set; }

        public int? ResearchAreaId { get; set; }

        [SkipUpdate]
        public ResearchArea ResearchArea { get; set; }

        public int? EducationalQualificationId { get; set; }

        [SkipUpdate]
        public EducationalQualification EducationalQualification { get; set; }

        public int? EducationalFormId { get; set; }

        [SkipUpdate]
        public EducationalForm EducationalForm { get; set; }

        /// <summary>
        /// A nullable decimal, so both fractional durations and a missing duration are allowed.
        /// </summary>
        public decimal? Duration { get; set; }

        public bool IsAccredited { get; set; }

        public bool IsRegulated { get; set; }

        public bool IsForCadets { get; set; }

        public bool IsActive { get; set; }

        public string CodeMON { get; set; }

        [SkipPropertyCompare]
        public System.DateTime? CreateDate { get; set; }

        [SkipPropertyCompare]
        public System.DateTime? ModifyDate { get; set; }

        public ICollection<OrganizationSpecialityAccreditedDate> OrganizationSpecialityAccreditedDates { get; set; }

        public ICollection<OrganizationSpecialityAttachedFile> OrganizationSpecialityAttachedFiles { get; set; }

        public ICollection<OrganizationSpecialityLanguage> OrganizationSpecialityLanguages { get; set; }

        /// <summary>
        /// Starts all three child collections empty rather than null, so callers can add to them
        /// without a null check.
        /// </summary>
        public OrganizationSpeciality()
        {
            this.OrganizationSpecialityAccreditedDates = new List<OrganizationSpecialityAccreditedDate>();
            this.OrganizationSpecialityAttachedFiles = new List<OrganizationSpecialityAttachedFile>();
            this.OrganizationSpecialityLanguages = new List<OrganizationSpecialityLanguage>();
        }
    }

    /// <summary>
    /// Nomenclature references travel as nested Dto objects. Speciality, both region fields and
    /// research area are marked NomenclatureCode, while qualification and form are marked
    /// NomenclatureId. This Dto has no attached-files collection, so files are not carried through
    /// this type.
    /// </summary>
    public class OrganizationSpecialityDto : IApplicationInitialPartId, IApplicationState
    {
        [NomenclatureCode]
        public SpecialityDto Speciality { get; set; }

        public string Name { get; set; }

        [NomenclatureCode]
        public NationalStatisticalInstituteDto NsiRegion { get; set; }

        [NomenclatureCode]
        public NationalStatisticalInstituteDto NationalStatisticalInstitute { get; set; }

        [NomenclatureCode]
        public ResearchAreaDto ResearchArea { get; set; }

        [NomenclatureId]
        public EducationalQualificationDto EducationalQualification { get; set; }

        [NomenclatureId]
        public EducationalFormDto EducationalForm { get; set; }

        public decimal? Duration { get; set; }

        public bool IsAccredited { get; set; }

        public bool IsRegulated { get; set; }

        public bool IsForCadets { get; set; }

        public bool IsActive { get; set; }

        public string CodeMON { get; set; }

        public System.DateTime? CreateDate { get; set; }

        public System.DateTime? ModifyDate { get; set; }

        public ICollection<OrganizationSpecialityAccreditedDateDto> OrganizationSpecialityAccreditedDates { get; set; }

        public ICollection<OrganizationSpecialityLanguageDto> OrganizationSpecialityLanguages { get; set; }

        [SkipUpdate]
        public PartState? State { get; set; }

        [SkipUpdate]
        public int? InitialPartId { get; set; }
    }

    public class OrganizationSpecialityAccreditedDate : Entity
    {
        public int OrganizationSpecialityId { get; set; }

        /// <summary>
        /// FromDate and ToDate are both nullable, so either bound of a range may be left unset.
        /// </summary>
        [KeyCompareProperty]
        public System.DateTime? FromDate { get; set; }

        [KeyCompareProperty]
        public System.DateTime? ToDate { get; set; }
    }

    public class OrganizationSpecialityAccreditedDateDto
    {
        public System.DateTime? FromDate { get; set; }

        public System.DateTime? ToDate { get; set; }
    }

    /// <summary>
    /// Describes one file linked to a speciality: a DbId and a Guid Key, a Hash, the file Name, its
    /// MimeType and an optional Size. Of these, only Name is marked KeyCompareProperty.
    /// </summary>
    public class OrganizationSpecialityAttachedFile : Entity
    {
        public int OrganizationSpecialityId { get; set; }

        public int DbId { get; set; }

        public System.Guid Key { get; set; }

        public string Hash { get; set; }

        [KeyCompareProperty]
        public string Name { get; set; }

        public string MimeType { get; set; }

        public int? Size { get; set; }
    }

    /// <summary>
    /// The KeyCompareProperty mark sits on the Language navigation rather than on LanguageId, and
    /// LanguageId is nullable.
    /// </summary>
    public class OrganizationSpecialityLanguage : Entity
    {
        public int OrganizationSpecialityId { get; set; }

        public int? LanguageId { get; set; }

        [KeyCompareProperty]
        [SkipUpdate]
        public Language Language { get; set; }
    }

    public class OrganizationSpecialityLanguageDto
    {
        [NomenclatureCode]
        public LanguageDto Language { get; set; }
    }

    public class OrganizationSpecialityPart : Part<OrganizationSpeciality>, IEntityIncludes<OrganizationSpecialityPart>
    {
        /// <summary>
        /// Builds an unexecuted query over all speciality parts that loads nine paths with each
        /// part. The Select inside the languages include loads the Language nomenclature of every
        /// language row, not just the rows themselves.
        /// </summary>
        public IQueryable<OrganizationSpecialityPart> GetAggregateRootIncludes(IDbContext context)
        {
            return context.Set<OrganizationSpecialityPart>().AsQueryable()
                .Include(t => t.Entity.NationalStatisticalInstitute)
                .Include(t => t.Entity.NsiRegion)
                .Include(t => t.Entity.OrganizationSpecialityLanguages.Select(m => m.Language))
                .Include(t => t.Entity.OrganizationSpecialityAccreditedDates)
                .Include(t => t.Entity.OrganizationSpecialityAttachedFiles)
                .Include(t => t.Entity.ResearchArea)
                .Include(t => t.Entity.EducationalForm)
                .Include(t => t.Entity.EducationalQualification)
                .Include(t => t.Entity.Speciality);
        }
    }
}
