/*
 * Maps ComplexCommit for Entity Framework: the basic and correspondence parts are optional
 * one-to-one children that require a commit, organization parts attach through CommitId, and
 * CommitUser stays unmapped.
 */
using System.Data.Entity.ModelConfiguration;

namespace LanriZa.ComplexModule.Models
{
    public class ComplexCommitConfiguration : EntityTypeConfiguration<ComplexCommit>
    {
        public ComplexCommitConfiguration()
        {
            this.Ignore(e => e.CommitUser);
            HasOptional(t => t.ComplexBasicPart).WithRequired();
            HasOptional(t => t.ComplexCorrespondencePart).WithRequired();
            HasMany(t => t.ComplexOrganizationParts).WithRequired().HasForeignKey(t => t.CommitId);
        }
    }
}
