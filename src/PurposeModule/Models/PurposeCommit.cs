/*
 * Commit of a purpose lot, carrying modification metadata, an optional group modification link and
 * at most one basic part and one financing part. The configuration makes each part optional for
 * the commit but requires a commit for each part, and keeps CommitUser out of the database.
 * GetAggregateRootIncludes loads the lot, both parts' entities and both distribution lists.
 * EraseModification reads through it before building new parts from the committed ones.
 */
using System.ComponentModel.DataAnnotations.Schema;
using AbInfrastructure.EntityData;
using AbInfrastructure.EntityData.Models;
using AbInfrastructure.Register;
using LanriZa.Infrastructure.Commits;
using System.Data.Entity;
using System.Data.Entity.ModelConfiguration;
using System.Linq;
using LanriZa.Integrations.EmsIntegration;
using LanriZa.Nomenclatures;

namespace LanriZa.PurposeModule.Models
{
    public class PurposeCommit : Commit, IEntityIncludes<PurposeCommit>, IGroupModifiable
    {
        public int? GroupModificationId { get; set; }
        public bool? GroupModificationNotForCommit { get; set; }

        [SkipUpdate]
        public PurposeLot Lot { get; set; }
        public string Reason { get; set; }
        public int? CommitModificationReasonId { get; set; }
        public CommitModificationReason CommitModificationReason { get; set; }

        public PurposeBasicPart PurposeBasicPart { get; set; }
        public PurposeFinancingInformationPart PurposeFinancingInformationPart { get; set; }

        public User CommitUser { get; set; }

        /// <summary>
        /// Not mapped, so it is never stored or loaded from the database.
        /// </summary>
        [NotMapped]
        public bool HidePartActions { get; set; }

        public IQueryable<PurposeCommit> GetAggregateRootIncludes(IDbContext context)
        {
            return context.Set<PurposeCommit>().AsQueryable()
                .Include(t => t.Lot)
                .Include(e => e.PurposeBasicPart.Entity)
                .Include(e => e.PurposeFinancingInformationPart.Entity.PurposeInstitutionalDistributions)
                .Include(e => e.PurposeFinancingInformationPart.Entity.PurposeBudgetDistributions);
        }
    }

    public class PurposeCommitConfiguration : EntityTypeConfiguration<PurposeCommit>
    {
        public PurposeCommitConfiguration()
        {
            // Because CommitUser is ignored here, GetCommits fills it in per row from the EMS user
            // table after loading.
            Ignore(e => e.CommitUser);

            // The part cannot exist without its commit, which is why Post gives the new basic part
            // the commit's own Id.
            this.HasOptional(e => e.PurposeBasicPart).WithRequired();
            this.HasOptional(e => e.PurposeFinancingInformationPart).WithRequired();
        }
    }
}
