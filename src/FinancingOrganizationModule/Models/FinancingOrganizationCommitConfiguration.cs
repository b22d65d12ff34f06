/*
 * Fluent mapping for the commit. Each single part is optional for the commit but cannot exist
 * without one, the two collections link through CommitId to a required commit, and CommitUser
 * stays unmapped.
 */
using System.Data.Entity.ModelConfiguration;
using LanriZa.FinancingOrganizationModule.Models.Parts;

namespace LanriZa.FinancingOrganizationModule.Models
{
    public class FinancingOrganizationCommitConfiguration : EntityTypeConfiguration<FinancingOrganizationCommit>
    {
        public FinancingOrganizationCommitConfiguration()
        {
            Ignore(e => e.CommitUser);

            HasOptional(e => e.FinancingOrganizationBasicPart)
                .WithRequired();

            HasOptional(e => e.FinancingOrganizationCorrespondencePart)
                .WithRequired();

            HasOptional(e => e.FinancingOrganizationOtherPart)
                .WithRequired();

            // Because the relationship is required, every manager part row carries a CommitId.
            HasMany(e => e.FinancingOrganizationManagerParts)
                .WithRequired()
                .HasForeignKey(e => e.CommitId);

            HasMany(e => e.FinancingOrganizationOtherContestantParts)
                .WithRequired()
                .HasForeignKey(e => e.CommitId);
        }
    }
}
