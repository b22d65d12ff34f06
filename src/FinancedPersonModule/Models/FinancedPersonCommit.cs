/*
 * Commit of a financed-person lot and the aggregate root that ties its parts together. It holds
 * one basic, one correspondence and one other part, plus a collection of financing parts. It also
 * carries group-modification fields for IGroupModifiable and the modification reason.
 * GetAggregateRootIncludes gives callers a commit query that loads the lot, each single part's
 * entity and the research-area collections in one go. The constructor makes sure the financing
 * collection is never null on a new instance.
 */
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using AbInfrastructure.EntityData;
using AbInfrastructure.EntityData.Models;
using LanriZa.Ems.Models;
using LanriZa.Infrastructure.Commits;
using LanriZa.Integrations.EmsIntegration;
using LanriZa.Nomenclatures;
using LanriZa.Nomenclatures.Models;
using AbInfrastructure.Register;
using LanriZa.Lots.FinancedPersonModule.Models;

namespace LanriZa.FinancedPersonModule.Models
{
    public class FinancedPersonCommit : Commit, IEntityIncludes<FinancedPersonCommit>, IGroupModifiable
    {
        /// <summary>
        /// With GroupModificationNotForCommit, this is the data IGroupModifiable exposes for group
        /// modifications.
        /// </summary>
        public int? GroupModificationId { get; set; }

        public bool? GroupModificationNotForCommit { get; set; }

        public int? ApplicationCaseLinkId { get; set; }

        [SkipUpdate]
        public ApplicationCaseLink ApplicationCaseLink { get; set; }

        [SkipUpdate]
        public FinancedPersonLot Lot { get; set; }

        public FinancedPersonBasicPart FinancedPersonBasicPart { get; set; }

        public FinancedPersonCorrespondencePart FinancedPersonCorrespondencePart { get; set; }

        public FinancedPersonOtherPart FinancedPersonOtherPart { get; set; }

        public string Reason { get; set; }

        public int? CommitModificationReasonId { get; set; }

        public CommitModificationReason CommitModificationReason { get; set; }

        public ICollection<FinancedPersonFinancingPart> FinancedPersonFinancingParts { get; set; }

        /// <summary>
        /// FinancedPersonCommitConfiguration ignores this property, so it is not stored with the
        /// commit.
        /// </summary>
        public User CommitUser { get; set; }

        /// <summary>
        /// Research areas are loaded only as link rows here; the part classes' own includes also
        /// load each ResearchArea.
        /// </summary>
        public IQueryable<FinancedPersonCommit> GetAggregateRootIncludes(IDbContext context)
        {
            return context.Set<FinancedPersonCommit>().AsQueryable()
                .Include(t => t.Lot)
                .Include(t => t.FinancedPersonBasicPart.Entity)
                .Include(t => t.FinancedPersonCorrespondencePart.Entity)
                .Include(t => t.FinancedPersonFinancingParts.Select(p => p.Entity.FinancedPersonFinancingResearchAreas))
                .Include(t => t.FinancedPersonOtherPart.Entity.FinancedPersonOtherResearchAreas);
        }

        /// <summary>
        /// An empty list lets code add financing parts to a new commit without a null check.
        /// </summary>
        public FinancedPersonCommit()
        {
            FinancedPersonFinancingParts = new List<FinancedPersonFinancingPart>();
        }
    }
}
