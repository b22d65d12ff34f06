/*
 * Maps FinancedOrganizationCommit for EF6. CommitUser is not stored, each single part is an
 * optional one-to-one dependent of the commit, and each financing or manager part points to its
 * commit through CommitId.
 */
using System.Data.Entity.ModelConfiguration;

namespace LanriZa.FinancedOrganizationModule.Models
{
    public class FinancedOrganizationCommitConfiguration : EntityTypeConfiguration<FinancedOrganizationCommit>
    {
        public FinancedOrganizationCommitConfiguration()
        {
            Ignore(e => e.CommitUser);

            // HasOptional with WithRequired makes the part the dependent. A part row cannot exist
            // without its commit, but a commit may have no such part.
            HasOptional(e => e.FinancedOrganizationBasicPart).WithRequired();
            HasOptional(e => e.FinancedOrganizationCorrespondencePart).WithRequired();
            HasOptional(e => e.FinancedOrganizationOtherPart).WithRequired();

            HasMany(e => e.FinancedOrganizationFinancingParts).WithRequired().HasForeignKey(e => e.CommitId);
            HasMany(e => e.FinancedOrganizationManagerParts).WithRequired().HasForeignKey(e => e.CommitId);
        }
    }
}
