/*
 * Models one commit of a competition: a lot, four single parts for basic data, application,
 * assistance and status, and a collection of contact-person parts, plus group-modification and
 * modification-reason fields. GetAggregateRootIncludes builds the query that loads the whole
 * aggregate at once, and CompetitionCommiConfiguration tells EF how the parts relate to the
 * commit.
 */
using System.Data.Entity.ModelConfiguration;
using System.Collections.Generic;
using System.Linq;
using LanriZa.CompetitionModule.Models;
using LanriZa.Infrastructure.Commits;
using LanriZa.Integrations.EmsIntegration;
using LanriZa.Nomenclatures;
using AbInfrastructure.EntityData;
using AbInfrastructure.EntityData.Models;
using AbInfrastructure.Register;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity;

namespace LanriZa.CompetitionModule.Models
{
    public class CompetitionCommit : Commit, IEntityIncludes<CompetitionCommit>, IGroupModifiable
    {
        [SkipUpdate]
        public CompetitionLot Lot { get; set; }
        public int? GroupModificationId { get; set; }
        public bool? GroupModificationNotForCommit { get; set; }
        public string Reason { get; set; }
        public int? CommitModificationReasonId { get; set; }
        public CommitModificationReason CommitModificationReason { get; set; }
        public CompetitionBasicPart CompetitionBasicPart { get; set; }
        public CompetitionApplicationPart CompetitionApplicationPart { get; set; }
        public CompetitionAssistancePart CompetitionAssistancePart { get; set; }
        public CompetitionStatusPart CompetitionStatusPart { get; set; }
        public ICollection<CompetitionPersonPart> CompetitionPersonParts {get ; set;}
        /// <summary>
        /// The configuration ignores this property, so EF neither stores nor loads it.
        /// </summary>
        public User CommitUser { get; set; }
        public IQueryable<CompetitionCommit> GetAggregateRootIncludes(IDbContext context)
        {
            // Includes every part and its nested collections, so a commit read through this query
            // carries its full content, down to approval dates and assistance distributions.
            return context.Set<CompetitionCommit>()
              .AsQueryable()
              .Include(t => t.Lot)
              .Include(t => t.CompetitionBasicPart.Entity)
              .Include(t => t.CompetitionApplicationPart.Entity)
              .Include(t => t.CompetitionAssistancePart.Entity.CompetitionAssistanceDistributions)
              .Include(t => t.CompetitionStatusPart.Entity.CompetitionStatusApprovalDates)
              .Include(t => t.CompetitionPersonParts.Select(p=> p.Entity));
        }
        public CompetitionCommit()
        {
            CompetitionPersonParts = new List<CompetitionPersonPart>();
        }
    }

    public class CompetitionCommiConfiguration : EntityTypeConfiguration<CompetitionCommit>
    {
        public CompetitionCommiConfiguration()
        {
            Ignore(e => e.CommitUser);
            // Each single part is optional on the commit but cannot exist without one; in EF6 this
            // makes the part's key also its foreign key to the commit.
            HasOptional(e => e.CompetitionBasicPart).WithRequired();
            HasOptional(e => e.CompetitionApplicationPart).WithRequired();
            HasOptional(e => e.CompetitionAssistancePart).WithRequired();
            HasOptional(e => e.CompetitionStatusPart).WithRequired();
            // Person parts, by contrast, can be many and reference the commit through CommitId.
            HasMany(e => e.CompetitionPersonParts).WithRequired().HasForeignKey<int>(e => e.CommitId);
        }
    }
}
