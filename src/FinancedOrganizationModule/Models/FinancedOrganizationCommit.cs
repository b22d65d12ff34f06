/*
 * Defines one commit of a financed organization record. It holds a lot, an optional
 * application-case link and modification reason, three single parts (basic, correspondence and
 * other), and two part collections (financing and managers). GetAggregateRootIncludes builds one
 * eager-loading query over the whole aggregate, so a commit loaded through it arrives with every
 * part's entity and the financing research-area links. The constructor starts both collections
 * empty, so parts can be added to a new commit before it is saved.
 */
using AbInfrastructure.EntityData;
using AbInfrastructure.EntityData.Models;
using AbInfrastructure.Register;
using LanriZa.Ems.Models;
using LanriZa.FinancedOrganizationModule.Models.Parts;
using LanriZa.Infrastructure.Commits;
using LanriZa.Integrations.EmsIntegration;
using LanriZa.Nomenclatures;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;

namespace LanriZa.FinancedOrganizationModule.Models
{
    public class FinancedOrganizationCommit : Commit, IEntityIncludes<FinancedOrganizationCommit>, IGroupModifiable
    {
        public int? GroupModificationId { get; set; }

        public bool? GroupModificationNotForCommit { get; set; }

        [SkipUpdate]
        public FinancedOrganizationLot Lot { get; set; }

        /// <summary>
        /// This property is not mapped, because FinancedOrganizationCommitConfiguration ignores it.
        /// It holds a value only while the object is in memory.
        /// </summary>
        public User CommitUser { get; set; }

        public int? ApplicationCaseLinkId { get; set; }

        [SkipUpdate]
        public ApplicationCaseLink ApplicationCaseLink { get; set; }

        public string Reason { get; set; }

        public int? CommitModificationReasonId { get; set; }

        public CommitModificationReason CommitModificationReason { get; set; }

        public FinancedOrganizationBasicPart FinancedOrganizationBasicPart { get; set; }

        public FinancedOrganizationCorrespondencePart FinancedOrganizationCorrespondencePart { get; set; }

        public FinancedOrganizationOtherPart FinancedOrganizationOtherPart { get; set; }

        public ICollection<FinancedOrganizationFinancingPart> FinancedOrganizationFinancingParts { get; set; }

        public ICollection<FinancedOrganizationManagerPart> FinancedOrganizationManagerParts { get; set; }

        public IQueryable<FinancedOrganizationCommit> GetAggregateRootIncludes(IDbContext context)
        {
            // Each nested path, such as FinancedOrganizationBasicPart.Entity, also loads the part
            // on the way. The Select form is how EF6 includes through a collection, and it loads
            // the research-area links but not the ResearchArea behind each link.
            return context.Set<FinancedOrganizationCommit>().AsQueryable()
                .Include(t => t.Lot)
                .Include(e => e.FinancedOrganizationBasicPart.Entity)
                .Include(e => e.FinancedOrganizationCorrespondencePart.Entity)
                .Include(e => e.FinancedOrganizationOtherPart.Entity)
                .Include(e => e.FinancedOrganizationFinancingParts.Select(p => p.Entity.FinancedOrganizationFinancingResearchAreas))
                .Include(e => e.FinancedOrganizationManagerParts.Select(p => p.Entity));
        }

        /// <summary>
        /// Empty lists let code call Add on, or enumerate, a commit that was not loaded from the
        /// database.
        /// </summary>
        public FinancedOrganizationCommit()
        {
            FinancedOrganizationManagerParts = new List<FinancedOrganizationManagerPart>();
            FinancedOrganizationFinancingParts = new List<FinancedOrganizationFinancingPart>();
        }
    }
}
