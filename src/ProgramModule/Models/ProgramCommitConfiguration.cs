/*
 * Entity Framework mapping: CommitUser is not stored, basic and purpose parts are optional
 * one-to-one parts that require a commit, and priority parts point to it by CommitId.
 */
using System.Data.Entity.ModelConfiguration;

namespace LanriZa.ProgramModule.Models
{
    public class ProgramCommitConfiguration : EntityTypeConfiguration<ProgramCommit>
    {
        public ProgramCommitConfiguration()
        {
            Ignore(e => e.CommitUser);

            HasOptional(e => e.ProgramBasicPart).WithRequired();
            HasOptional(e => e.ProgramPurposePart).WithRequired();
            HasMany(e => e.ProgramPriorityParts).WithRequired().HasForeignKey(e => e.CommitId);
            
        }
    }
}
