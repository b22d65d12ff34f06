/*
 * Entity Framework mapping for ScientistCommit. It keeps CommitUser out of the model, makes each
 * single part an optional dependent that requires its commit, and ties each part collection to the
 * commit through the part's CommitId.
 */
using System.Data.Entity.ModelConfiguration;
using LanriZa.Integrations.EmsIntegration;

namespace LanriZa.ScientistModule
{
    public class ScientistCommitConfiguration : EntityTypeConfiguration<ScientistCommit>
    {
        public ScientistCommitConfiguration()
        {
            Ignore(e => e.CommitUser);

            // HasOptional().WithRequired() makes the part's key also its reference to the commit.
            // A commit may lack the part, but the part cannot exist without its commit.
            this.HasOptional(e => e.ScientistBasicPart).WithRequired();
            this.HasOptional(e => e.ScientistOtherPart).WithRequired();
            this.HasOptional(e => e.ScientistCorrespondencePart).WithRequired();
            this.HasMany(e => e.LanguageSkillParts).WithRequired().HasForeignKey(e => e.CommitId);
            this.HasMany(e => e.PublicationParts).WithRequired().HasForeignKey(e => e.CommitId);
            this.HasMany(e => e.ScientistAcademicRankParts).WithRequired().HasForeignKey(e => e.CommitId);
            this.HasMany(e => e.ScientistAcademicTitleParts).WithRequired().HasForeignKey(e => e.CommitId);
            this.HasMany(e => e.ScientistHonorableTitleParts).WithRequired().HasForeignKey(e => e.CommitId);
        }
    }
}
