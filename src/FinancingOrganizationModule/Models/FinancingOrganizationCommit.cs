/*
 * Entity for one commit of a financing organization's data to a lot. It groups three single parts
 * (basic, correspondence, other) and two part collections (managers, other contestants).
 * GetAggregateRootIncludes supplies a query that loads the whole aggregate at once, and the
 * constructor gives new instances empty collections.
 */
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using AbInfrastructure.EntityData;
using AbInfrastructure.EntityData.Models;
using AbInfrastructure.Register;
using LanriZa.Ems.Models;
using LanriZa.FinancingOrganizationModule.Models.Parts;
using LanriZa.Infrastructure.Commits;
using LanriZa.Integrations.EmsIntegration;
using LanriZa.Nomenclatures;

namespace LanriZa.FinancingOrganizationModule.Models
{
    /// <summary>
    /// Фиксация на информация за дружество към заявка
    /// </summary>
    public class FinancingOrganizationCommit : Commit, IEntityIncludes<FinancingOrganizationCommit>,
        IGroupModifiable
    {
        /// <summary>
        /// Nullable, so a commit need not belong to any group modification.
        /// </summary>
        public int? GroupModificationId { get; set; }

        public bool? GroupModificationNotForCommit { get; set; }

        /// <summary>
        /// Заявка
        /// </summary>
        [SkipUpdate]
        public FinancingOrganizationLot Lot { get; set; }

        /// <summary>
        /// Not mapped to the database, because FinancingOrganizationCommitConfiguration ignores it;
        /// it can only be set in memory.
        /// </summary>
        public User CommitUser { get; set; }

        /// <summary>
        /// Optional foreign key for ApplicationCaseLink; null means the commit has no link.
        /// </summary>
        public int? ApplicationCaseLinkId { get; set; }

        [SkipUpdate]
        public ApplicationCaseLink ApplicationCaseLink { get; set; }

        /// <summary>
        /// Основание за промяна
        /// </summary>
        public string Reason { get; set; }

        /// <summary>
        /// ИД на мотивът за промяна
        /// </summary>
        public int? CommitModificationReasonId { get; set; }

        /// <summary>
        /// Мотив за промяна
        /// </summary>
        public CommitModificationReason CommitModificationReason { get; set; }

        /// <summary>
        /// Основни данни
        /// </summary>
        public FinancingOrganizationBasicPart FinancingOrganizationBasicPart { get; set; }

        /// <summary>
        /// Данни за кореспонденция
        /// </summary>
        public FinancingOrganizationCorrespondencePart FinancingOrganizationCorrespondencePart { get; set; }

        /// <summary>
        /// Други данни
        /// </summary>
        public FinancingOrganizationOtherPart FinancingOrganizationOtherPart { get; set; }

        /// <summary>
        /// Лица, представляващи дружеството
        /// </summary>
        public ICollection<FinancingOrganizationManagerPart> FinancingOrganizationManagerParts { get; set; }

        /// <summary>
        /// Други кандидати
        /// </summary>
        public ICollection<FinancingOrganizationOtherContestantPart> FinancingOrganizationOtherContestantParts { get; set; }

        /// <summary>
        /// Eager-loads the lot and each part's wrapped Entity. The collection paths use Select, so
        /// every manager part and every contestant part brings its entity too. Correspondence
        /// lookups such as Country are not included by this query.
        /// </summary>
        public IQueryable<FinancingOrganizationCommit> GetAggregateRootIncludes(IDbContext context)
        {
            return context.Set<FinancingOrganizationCommit>().AsQueryable()
              .Include(t => t.Lot)
              .Include(e => e.FinancingOrganizationBasicPart.Entity)
              .Include(e => e.FinancingOrganizationCorrespondencePart.Entity)
              .Include(e => e.FinancingOrganizationOtherPart.Entity)
              .Include(e => e.FinancingOrganizationManagerParts.Select(p => p.Entity))
              .Include(e => e.FinancingOrganizationOtherContestantParts.Select(p => p.Entity));
        }

        public FinancingOrganizationCommit()
        {
            // Empty lists on new instances let callers add parts without null checks.
            FinancingOrganizationManagerParts = new List<FinancingOrganizationManagerPart>();
            FinancingOrganizationOtherContestantParts = new List<FinancingOrganizationOtherContestantPart>();
        }
    }
}
