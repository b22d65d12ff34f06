/*
 * Defines one commit of a project: it ties a ProjectLot to at most one basic part, at most one
 * financing part, and collections of partner organization, partner scientist and team scientist
 * parts, plus a modification reason. The nested EF configuration sets up these relationships, and
 * GetAggregateRootIncludes loads the lot and each part's entity so a commit can be read whole.
 * Group modification fields come with IGroupModifiable.
 */
using AbInfrastructure.EntityData.Models;
using AbInfrastructure.Register;
using LanriZa.Integrations.EmsIntegration;
using LanriZa.Nomenclatures;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Data.Entity;
using System.Data.Entity.ModelConfiguration;
using LanriZa.Infrastructure.Commits;
using AbInfrastructure.EntityData;

namespace LanriZa.ProjectModule.Models
{
    public class ProjectCommit : Commit, IEntityIncludes<ProjectCommit>, IGroupModifiable
    {
        public int? GroupModificationId { get; set; }
        public bool? GroupModificationNotForCommit { get; set; }

        [SkipUpdate]
        public ProjectLot Lot { get; set; }

        public ProjectBasicPart ProjectBasicPart { get; set; }

        public ProjectFinancingInformationPart ProjectFinancingInformationPart { get; set; }

        public int? CommitModificationReasonId { get; set; }
        public CommitModificationReason CommitModificationReason { get; set; }

        public ICollection<ProjectPartnerOrganizationPart> ProjectPartnerOrganizationParts { get; set; }
        public ICollection<ProjectPartnerScientistPart> ProjectPartnerScientistParts { get; set; }
        public ICollection<ProjectTeamScientistPart> ProjectTeamScientistParts { get; set; }
        /// <summary>
        /// Ignored in the configuration below, so it is never stored and is null after loading
        /// unless set in memory.
        /// </summary>
        public User CommitUser { get; set; }

        public string Reason { get; set; }

        public class ProjectCommitConfiguration :
            EntityTypeConfiguration<ProjectCommit>
        {
            public ProjectCommitConfiguration()
            {
                Ignore(e => e.CommitUser);
                // One-to-zero-or-one: a commit may lack a basic or financing part, but each such
                // part requires its commit and shares the commit's key.
                HasOptional(e => e.ProjectBasicPart).WithRequired();
                HasOptional(e => e.ProjectFinancingInformationPart).WithRequired();
                // Each partner and team part belongs to exactly one commit through a non-nullable
                // CommitId.
                HasMany(e => e.ProjectPartnerOrganizationParts)
                    .WithRequired()
                    .HasForeignKey(e => e.CommitId);
                HasMany(e => e.ProjectPartnerScientistParts)
                    .WithRequired()
                    .HasForeignKey(e => e.CommitId);
                HasMany(e => e.ProjectTeamScientistParts)
                    .WithRequired()
                    .HasForeignKey(e => e.CommitId);

            }
        }

        /// <summary>
        /// NotMapped flag that exists only in memory.
        /// </summary>
        [NotMapped]
        public bool HidePartActions { get; set; }

        public IQueryable<ProjectCommit> GetAggregateRootIncludes(IDbContext context)
        {
            // Loads the lot, the basic part's research area links, the financing entity and every
            // partner and team part's entity; unlike ProjectBasicPart's own includes, ProjectType
            // and each link's ResearchArea are not loaded here.
            return context.Set<ProjectCommit>().AsQueryable()
                .Include(t => t.Lot)
                .Include(t => t.ProjectBasicPart.Entity.ProjectResearchAreas)
                .Include(t => t.ProjectFinancingInformationPart.Entity)
                .Include(e => e.ProjectPartnerOrganizationParts.Select(p => p.Entity))
                .Include(e => e.ProjectPartnerScientistParts.Select(p => p.Entity))
                .Include(e => e.ProjectTeamScientistParts.Select(p => p.Entity));
        }

        public ProjectCommit()
        {
            // Collections start empty so parts can be added to a new commit before it is saved.
            ProjectPartnerOrganizationParts = new List<ProjectPartnerOrganizationPart>();
            ProjectPartnerScientistParts = new List<ProjectPartnerScientistPart>();
            ProjectTeamScientistParts = new List<ProjectTeamScientistPart>();
        }
    }

}
