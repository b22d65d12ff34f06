/*
 * Models an organization commit, which ties a lot to up to five single parts and six collections
 * of repeated parts, and maps those links for Entity Framework. GetAggregateRootIncludes builds
 * the query that loads a commit together with every part and the nested data each part carries.
 * The constructor gives every collection an empty list, while the configuration class makes each
 * part depend on its commit. OrganizationLot is the lot type the commit's Lot refers to.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using AbInfrastructure.EntityData;
using AbInfrastructure.EntityData.Models;
using AbInfrastructure.Register;
using System.Data.Entity;
using System.Data.Entity.ModelConfiguration;
using LanriZa.OrganizationModule.Models;
using LanriZa.Ems.Models;
using LanriZa.Integrations.EmsIntegration;
using LanriZa.Lots.OrganizationModule.Models.Parts;
using System.Collections.Generic;
using LanriZa.Nomenclatures;
using LanriZa.Infrastructure.Commits;
using System.ComponentModel.DataAnnotations.Schema;

namespace LanriZa.OrganizationModule
{
    public class OrganizationCommit : Commit, IEntityIncludes<OrganizationCommit>, IGroupModifiable
    {
        /// <summary>
        /// Both nullable, so a commit outside any group modification holds null here.
        /// </summary>
        public int? GroupModificationId { get; set; }
        public bool? GroupModificationNotForCommit { get; set; }

        [SkipUpdate]
        public OrganizationLot Lot { get; set; }
        [SkipUpdate]
        public ApplicationCaseLink ApplicationCaseLink { get; set; }
        /// <summary>
        /// The configuration ignores User, so Entity Framework never stores or loads it and it is
        /// only set in memory.
        /// </summary>
        public User User { get; set; }
        public int? ApplicationCaseLinkId { get; set; }
        public string Reason { get; set; }
        public int? CommitModificationReasonId { get; set; }
        public CommitModificationReason CommitModificationReason { get; set; }


        /// <summary>
        /// Single parts stay null until assigned, because the commit side of each mapping is
        /// optional.
        /// </summary>
        public OrganizationBasicPart OrganizationBasicPart { get; set; }
        public OrganizationCorrespondencePart OrganizationCorrespondencePart { get; set; }
        public OrganizationOtherPart OrganizationOtherPart { get; set; }
        public OrganizationAdditionalPart OrganizationAdditionalPart { get; set; }
        public OrganizationFinancingInformationPart OrganizationFinancingInformationPart { get; set; }
        /// <summary>
        /// Repeated parts start as empty lists and point back to the commit through their CommitId.
        /// </summary>
        public ICollection<EquipmentPart> EquipmentParts { get; set; }
        public ICollection<OrganizationManagerPart> OrganizationManagerParts { get; set; }
        public ICollection<OrganizationSpecialityPart> OrganizationSpecialityParts { get; set; }
        public ICollection<OrganizationAccreditedResearchAreaPart> OrganizationAccreditedResearchAreaParts { get; set; }
        public ICollection<OrganizationSupportStaffPart> OrganizationSupportStaffParts { get; set; }
        public ICollection<Models.OrganizationProgramInterestPart> OrganizationProgramInterestParts { get; set; }

        /// <summary>
        /// NotMapped, so the flag exists only on the loaded object and is false after each query.
        /// </summary>
        [NotMapped]
        public bool HidePartActions { get; set; }

        /// <summary>
        /// Returns an unexecuted query over every commit with all part paths attached, so callers
        /// add their own filter before running it.
        /// </summary>
        public IQueryable<OrganizationCommit> GetAggregateRootIncludes(IDbContext context)
        {
            // Each Include adds one load path, and collection parts use Select to reach their
            // entity; the speciality parts appear four times, once per nested branch.
            // ApplicationCaseLink and CommitModificationReason are not loaded by these paths.
            return context.Set<OrganizationCommit>().AsQueryable()
                .Include(t => t.Lot)
                .Include(e => e.OrganizationBasicPart.Entity)
                .Include(e => e.OrganizationCorrespondencePart.Entity)
                .Include(e => e.OrganizationOtherPart.Entity)
                .Include(e => e.OrganizationAdditionalPart.Entity.OrganizationResearchAreas)
                .Include(e => e.OrganizationAdditionalPart.Entity.OrganizationKidCodes)
                .Include(e => e.OrganizationFinancingInformationPart.Entity)
                .Include(e => e.EquipmentParts.Select(p => p.Entity))
                .Include(e => e.OrganizationManagerParts.Select(p => p.Entity))
                .Include(e => e.OrganizationSpecialityParts.Select(p => p.Entity.OrganizationSpecialityAccreditedDates))
                .Include(e => e.OrganizationSpecialityParts.Select(p => p.Entity.OrganizationSpecialityAttachedFiles))
                .Include(e => e.OrganizationSpecialityParts.Select(p => p.Entity.OrganizationSpecialityLanguages.Select(m => m.Language)))
                .Include(e => e.OrganizationSpecialityParts.Select(p => p.Entity.Speciality))
                .Include(e => e.OrganizationAccreditedResearchAreaParts.Select(p => p.Entity.OrganizationAccreditedResearchAreaDates))
                .Include(e => e.OrganizationSupportStaffParts.Select(p => p.Entity))
                .Include(e => e.OrganizationProgramInterestParts.Select(p => p.Entity));
        }

        /// <summary>
        /// Seeds the six collections so parts can be added to a new commit without a null check.
        /// </summary>
        public OrganizationCommit()
        {
            EquipmentParts = new List<EquipmentPart>();
            OrganizationManagerParts = new List<OrganizationManagerPart>();
            OrganizationProgramInterestParts = new List<Models.OrganizationProgramInterestPart>();
            OrganizationSpecialityParts = new List<OrganizationSpecialityPart>();
            OrganizationAccreditedResearchAreaParts = new List<OrganizationAccreditedResearchAreaPart>();
            OrganizationSupportStaffParts = new List<OrganizationSupportStaffPart>();
        }
    }

    public class OrganizationCommitConfiguration : EntityTypeConfiguration<OrganizationCommit>
    {
        public OrganizationCommitConfiguration()
        {
            // Without this Ignore, Entity Framework would try to map User as a navigation.
            Ignore<User>(e => e.User);

            // Optional on the commit side and required on the part side, so a part cannot exist
            // without its commit; with no foreign key configured, EF6 uses the part's primary key
            // as the key to the commit.
            HasOptional(e => e.OrganizationBasicPart).WithRequired();
            HasOptional(e => e.OrganizationCorrespondencePart).WithRequired();
            HasOptional(e => e.OrganizationOtherPart).WithRequired();
            HasOptional(e => e.OrganizationAdditionalPart).WithRequired();
            HasOptional(e => e.OrganizationFinancingInformationPart).WithRequired();
            // Every repeated part must carry a CommitId, and no navigation back to the commit is
            // declared.
            HasMany(e => e.EquipmentParts).WithRequired().HasForeignKey(e => e.CommitId);
            HasMany(e => e.OrganizationManagerParts).WithRequired().HasForeignKey(e => e.CommitId);
            HasMany(e => e.OrganizationProgramInterestParts).WithRequired().HasForeignKey(e => e.CommitId);
            HasMany(e => e.OrganizationSpecialityParts).WithRequired().HasForeignKey(e => e.CommitId);
            HasMany(e => e.OrganizationAccreditedResearchAreaParts).WithRequired().HasForeignKey(e => e.CommitId);
            HasMany(e => e.OrganizationSupportStaffParts).WithRequired().HasForeignKey(e => e.CommitId);
        }
    }

    /// <summary>
    /// Lot subtype for organizations; ParentLotId is a plain key with no navigation declared here.
    /// </summary>
    public class OrganizationLot : Lot
    {
        public int? ParentLotId { get; set; }

        #region Version Control

        public int? _ACADUniId { get; set; }
        public int? _ACADFacultyId { get; set; }
        #endregion Version Control
    }
}
