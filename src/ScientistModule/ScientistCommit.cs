/*
 * One version of a scientist lot. It groups three single parts (basic, other and correspondence)
 * and five part collections, together with the reason for the change, the committing user and an
 * optional group modification link. GetAggregateRootIncludes builds the query that loads the
 * commit with all of its parts and their entities. The constructor starts every collection empty,
 * so a new commit can be filled without null checks.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity;
using System.Linq;
using AbInfrastructure.EntityData;
using AbInfrastructure.EntityData.Models;
using AbInfrastructure.Register;
using LanriZa.Ems.Models;
using LanriZa.Integrations.EmsIntegration;
using LanriZa.Infrastructure.Commits;
using LanriZa.Lots.ScientistModule.Models;
using LanriZa.Nomenclatures;
using LanriZa.ScientistModule.Models;

namespace LanriZa.ScientistModule
{
    public class ScientistCommit : Commit, IEntityIncludes<ScientistCommit>, IGroupModifiable
    {
        /// <summary>
        /// Link to a group modification; while it is set, the lot controller refuses
        /// FinishModification for this commit.
        /// </summary>
        public int? GroupModificationId { get; set; }
        public bool? GroupModificationNotForCommit { get; set; }

        public int? ApplicationCaseLinkId { get; set; }
        
        
        [SkipUpdate]
        public ApplicationCaseLink ApplicationCaseLink { get; set; }
        [SkipUpdate]
        public ScientistLot Lot { get; set; }

        public ScientistBasicPart ScientistBasicPart { get; set; }
        public ScientistOtherPart ScientistOtherPart { get; set; }
        public ScientistCorrespondencePart ScientistCorrespondencePart { get; set; }

        public string Reason { get; set; }
        public int? CommitModificationReasonId { get; set; }
        public CommitModificationReason CommitModificationReason { get; set; }

        /// <summary>
        /// Left out of the database mapping by ScientistCommitConfiguration; the controller fills
        /// it by hand from the separate EMS context.
        /// </summary>
        public User CommitUser { get; set; }

        public ICollection<LanguageSkillPart> LanguageSkillParts { get; set; }
        public ICollection<PublicationPart> PublicationParts { get; set; }
        public ICollection<ScientistAcademicRankPart> ScientistAcademicRankParts { get; set; }
        public ICollection<ScientistAcademicTitlePart> ScientistAcademicTitleParts { get; set; }
        public ICollection<ScientistHonorableTitlePart> ScientistHonorableTitleParts { get; set; }

        /// <summary>
        /// Not stored; it exists only on the loaded object.
        /// </summary>
        [NotMapped]
        public bool HidePartActions { get; set; }

        /// <summary>
        /// Lot is the only plain navigation loaded here; ApplicationCaseLink,
        /// CommitModificationReason and CommitUser are not. ScientistOtherPart also brings its
        /// entity's ScientistOtherResearchAreas. EraseModification in the controller relies on this
        /// query to load every part of the committed version, so a new part type must be included
        /// here as well.
        /// </summary>
        public IQueryable<ScientistCommit> GetAggregateRootIncludes(IDbContext context)
        {
            return context.Set<ScientistCommit>().AsQueryable()
                .Include(t => t.Lot)
                .Include(t => t.ScientistBasicPart.Entity)
                .Include(t => t.ScientistCorrespondencePart.Entity)
                .Include(t => t.ScientistOtherPart.Entity.ScientistOtherResearchAreas)
                .Include(t => t.LanguageSkillParts.Select(e => e.Entity))
                .Include(t => t.PublicationParts.Select(e => e.Entity))
                .Include(t => t.ScientistAcademicRankParts.Select(e => e.Entity))
                .Include(t => t.ScientistAcademicTitleParts.Select(e => e.Entity))
                .Include(t => t.ScientistHonorableTitleParts.Select(e => e.Entity));
        }

        public ScientistCommit()
        {
            LanguageSkillParts = new List<LanguageSkillPart>();
            PublicationParts = new List<PublicationPart>();
            ScientistAcademicRankParts = new List<ScientistAcademicRankPart>();
            ScientistAcademicTitleParts = new List<ScientistAcademicTitlePart>();
            ScientistHonorableTitleParts = new List<ScientistHonorableTitlePart>();
        }
    }
}
