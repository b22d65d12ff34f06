/*
 * Entity Framework mapping for FinancedPersonCommit. CommitUser is not mapped. The basic,
 * correspondence and other parts are optional one-to-one dependents that each require a commit and
 * share its key. Financing parts are many per commit, linked through a required CommitId.
 */
using System.Data.Entity.ModelConfiguration;
using LanriZa.Integrations.EmsIntegration;

namespace LanriZa.FinancedPersonModule.Models
{
    public class FinancedPersonCommitConfiguration : EntityTypeConfiguration<FinancedPersonCommit>
    {
        public FinancedPersonCommitConfiguration()
        {
            Ignore(e => e.CommitUser);

            HasOptional(e => e.FinancedPersonBasicPart).WithRequired();

            HasOptional(e => e.FinancedPersonCorrespondencePart).WithRequired();

            HasOptional(e => e.FinancedPersonOtherPart).WithRequired();

            HasMany(e => e.FinancedPersonFinancingParts)
                .WithRequired()
                .HasForeignKey(e => e.CommitId);
        }
    }
}
