/*
 * Holds one version of a complex lot: a single basic part, a single correspondence part, any
 * number of organization parts, and group-modification, reason and application-link data.
 * GetAggregateRootIncludes returns the query that loads the lot and the entities of all three part
 * kinds together.
 */
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using AbInfrastructure.EntityData;
using AbInfrastructure.EntityData.Models;
using AbInfrastructure.Register;
using LanriZa.Ems.Models;
using LanriZa.Infrastructure.Commits;
using LanriZa.Integrations.EmsIntegration;
using LanriZa.Nomenclatures;

namespace LanriZa.ComplexModule.Models
{
    public class ComplexCommit : Commit, IEntityIncludes<ComplexCommit>, IGroupModifiable
    {
        public int? GroupModificationId { get; set; }

        public bool? GroupModificationNotForCommit { get; set; }
        public int? ApplicationCaseLinkId { get; set; }

        [SkipUpdate]
        public ApplicationCaseLink ApplicationCaseLink { get; set; }

        [SkipUpdate] public ComplexLot Lot { get; set; }
        
        public string Reason { get; set; }

        public int? CommitModificationReasonId { get; set; }

        public CommitModificationReason CommitModificationReason { get; set; }

        public ComplexBasicPart ComplexBasicPart { get; set; }

        public ComplexCorrespondencePart ComplexCorrespondencePart { get; set; }

        public ICollection<ComplexOrganizationPart> ComplexOrganizationParts { get; set; }

        /// <summary>
        /// The mapping configuration ignores CommitUser, so it is never stored with the commit.
        /// </summary>
        public User CommitUser { get; set; }

        /// <summary>
        /// The collection starts empty so organization parts can be added to a new commit without a
        /// null check.
        /// </summary>
        public ComplexCommit()
        {
            ComplexOrganizationParts = new List<ComplexOrganizationPart>();
        }

        public IQueryable<ComplexCommit> GetAggregateRootIncludes(IDbContext context)
        {
            return context.Set<ComplexCommit>().AsQueryable()
                .Include(t => t.Lot)
                .Include(t => t.ComplexBasicPart.Entity)
                .Include(t => t.ComplexCorrespondencePart.Entity)
                .Include(t => t.ComplexOrganizationParts.Select(p => p.Entity))
                ;
        }
    }
}
