/*
 * Records a competition's status: its type, start and end dates, a list of numbered approval
 * dates, and a termination reason in primary and Alt forms. CompetitionStatusPart wraps it as a
 * single part of a commit and loads the approval dates with it; CompetitionFilterDto matches on
 * the type when filtering by status.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity;
using System.Linq;
using LanriZa.CompetitionModule.Enums;
using AbInfrastructure.EntityData;
using AbInfrastructure.EntityData.Models;
using AbInfrastructure.Register;

namespace LanriZa.CompetitionModule.Models
{
    public class CompetitionStatus : Entity
    {
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public CompetitionStatusType? CompetitionStatusType { get; set; }
        public ICollection<CompetitionStatusApprovalDate> CompetitionStatusApprovalDates { get; set; }
        public string TerminationReason { get; set; }
        public string TerminationReasonAlt { get; set; }
        public CompetitionStatus()
        {
            // Starting with an empty list lets new instances add approval dates without a null
            // check.
            CompetitionStatusApprovalDates = new List<CompetitionStatusApprovalDate>();
        }
    }

    public class CompetitionStatusApprovalDate : Entity
    {
        public DateTime? Date { get; set; }
        public string Number { get; set; }
        public int CompetitionStatusId { get; set; }
    }

    public class CompetitionStatusPart : SinglePart<CompetitionStatus>, IEntityIncludes<CompetitionStatusPart>
    {
        public IQueryable<CompetitionStatusPart> GetAggregateRootIncludes(IDbContext context)
        {
            return context.Set<CompetitionStatusPart>()
              .AsQueryable()
              .Include(t => t.Entity.CompetitionStatusApprovalDates);
        }
    }
}
