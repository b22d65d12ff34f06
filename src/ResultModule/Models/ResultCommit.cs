/*
 * Models one commit of a result lot and how it is mapped. ResultCommit links a lot to three
 * optional parts (basic, author and data) and holds the reason fields for a change.
 * GetAggregateRootIncludes loads the lot and all three parts in one query.
 * ResultCommitConfiguration makes Entity Framework ignore CommitUser and maps each part as a
 * one-to-one dependent of the commit.
 */
using AbInfrastructure.EntityData;
using AbInfrastructure.EntityData.Models;
using AbInfrastructure.Register;
using LanriZa.Infrastructure.Commits;
using System.Data.Entity;
using System.Data.Entity.ModelConfiguration;
using LanriZa.Integrations.EmsIntegration;
using LanriZa.Nomenclatures;
using LanriZa.ResultModule.Models;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;

namespace LanriZa.ResultModule.Models
{
    public class ResultCommit : Commit, IEntityIncludes<ResultCommit>, IGroupModifiable
    {
        public int? GroupModificationId { get; set; }
        public bool? GroupModificationNotForCommit { get; set; }

        [SkipUpdate]
        public ResultLot Lot { get; set; }

        public User CommitUser { get; set; }

        /// <summary>
        /// Причина изменения / удаления
        /// </summary>
        public string Reason { get; set; }

        /// <summary>
        /// Причина изменения
        /// </summary>
        public int? CommitModificationReasonId { get; set; }

        /// <summary>
        /// Причина
        /// </summary>
        public CommitModificationReason CommitModificationReason { get; set; }

        public ResultBasicPart ResultBasicPart { get; set; }
        public ResultAuthorPart ResultAuthorPart { get; set; }
        public ResultDataPart ResultDataPart { get; set; }

        [NotMapped]
        public bool HidePartActions { get; set; }

        public IQueryable<ResultCommit> GetAggregateRootIncludes(IDbContext context)
        {
            // For the basic part only ResultResearchAreas is named; the path also loads the part
            // and its entity, but not each area's ResearchArea, unlike ResultBasicPart's own
            // includes.
            return context.Set<ResultCommit>().AsQueryable()
                .Include(t => t.Lot)
                .Include(e=>e.ResultBasicPart.Entity.ResultResearchAreas)
                .Include(e=>e.ResultAuthorPart.Entity)
                .Include(e=>e.ResultDataPart.Entity);
        }
    }


    public class ResultCommitConfiguration : EntityTypeConfiguration<ResultCommit>
    {
        public ResultCommitConfiguration()
        {
            // CommitUser is not stored; GetCommits fills it in from the separate EMS users
            // context.
            Ignore(e => e.CommitUser);
            // A commit may lack a part, but a part cannot exist without its commit; this is why
            // Post gives the new ResultBasicPart the commit's Id.
            this.HasOptional(e => e.ResultBasicPart).WithRequired();
            this.HasOptional(e => e.ResultAuthorPart).WithRequired();
            this.HasOptional(e => e.ResultDataPart).WithRequired();
        }
    }

}
