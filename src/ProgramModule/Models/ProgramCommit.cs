/*
 * Aggregate root of one program commit, linking its ProgramLot, optional group-modification
 * fields, a modification reason, one basic part, one purpose part and any number of priority
 * parts. GetAggregateRootIncludes builds the query for reading a whole commit, eager-loading the
 * lot and each part's entity. The constructor starts the priority list empty, so parts can be
 * added to a new commit without a null check.
 */
using AbInfrastructure.EntityData;
using AbInfrastructure.Register;
using LanriZa.ActionWorkflows.Models;
using LanriZa.Infrastructure.Commits;
using LanriZa.Integrations.EmsIntegration;
using LanriZa.Nomenclatures;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using AbInfrastructure.EntityData.Models;
using System.Data.Entity;

namespace LanriZa.ProgramModule.Models
{
    public class ProgramCommit : Commit, IEntityIncludes<ProgramCommit>, IGroupModifiable
    {
        public int? GroupModificationId { get; set; }
        public bool? GroupModificationNotForCommit { get; set; }
        [SkipUpdate]
        public ProgramLot Lot { get; set; }
        public int? DocId { get; set; }

        public string Reason { set; get; }
        public int? CommitModificationReasonId { set; get; }
        public CommitModificationReason CommitModificationReason { set; get; }

        public ProgramBasicPart ProgramBasicPart { get; set; }
        public ProgramPurposePart ProgramPurposePart { get; set; }
        /// <summary>
        /// Not stored: the configuration ignores this property.
        /// </summary>
        public User CommitUser { get; set; }

        public ICollection<ProgramPriorityPart> ProgramPriorityParts { get; set; }

        public IQueryable<ProgramCommit> GetAggregateRootIncludes(IDbContext context)
        {
            return context.Set<ProgramCommit>().AsQueryable()
                .Include(t => t.Lot)
                .Include(e => e.ProgramBasicPart.Entity)
                .Include(e => e.ProgramPurposePart.Entity)
                .Include(e => e.ProgramPriorityParts.Select(p => p.Entity));
        }

        public ProgramCommit()
        {
            ProgramPriorityParts = new List<ProgramPriorityPart>();
        }
    }
}
