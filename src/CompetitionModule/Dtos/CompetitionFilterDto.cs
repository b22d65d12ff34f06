/*
 * Turns filter fields posted by a client into an expression over competition commits that a LINQ
 * provider can translate into a query. GetPredicate starts from an always-true expression and ANDs
 * in one condition each for the name, status and lot number when they are set, so callers can pass
 * the result straight to Where.
 */
using LanriZa.CompetitionModule.Models;
using LanriZa.CompetitionModule.Enums;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using LanriZa.Infrastructure.Linq;

namespace LanriZa.CompetitionModule.Dtos
{
    public class CompetitionFilterDto
    {
        public int Offset { get; set; }
        public int Limit { get; set; }
        public string CompetitionName { get; set; }
        public CompetitionStatusType? CompetitionStatusType { get; set; }
        public DateTime? StartDateFrom { get; set; }
        public DateTime? StartDateTo { get; set; }
        public DateTime? EndDateFrom { get; set; }
        public DateTime? EndDateTo { get; set; }
        public int? LotNumber { get; set; }
        public string FirstLetter {get; set; }
        public Expression<Func<CompetitionCommit, bool>> GetPredicate()
        {
            // Starting from true means an instance with none of these fields set yields a
            // predicate that matches every commit.
            Expression<Func<CompetitionCommit, bool>> predicate = PredicateBuilder.True<CompetitionCommit>();
            if (!String.IsNullOrWhiteSpace(this.CompetitionName))
            {
                var selectors = new List<Expression<Func<CompetitionCommit, string>>>
                {
                    e => e.CompetitionBasicPart.Entity.Name, e => e.CompetitionBasicPart.Entity.NameAlt
                };
                // The search text is tested against both the primary and the Alt name, so a match
                // in either field qualifies.
                predicate = predicate.AndOrStringContains(selectors, this.CompetitionName);
            }
            if (this.CompetitionStatusType.HasValue)
            {
                predicate = predicate.AndEquals(e => e.CompetitionStatusPart.Entity.CompetitionStatusType,
                        this.CompetitionStatusType);
            }
            if (this.LotNumber.HasValue)
            {
                // The lambda reads LotNumber from this object when the expression is evaluated or
                // translated, not here, so the object should stay unchanged until the query runs.
                predicate = predicate.And(e => e.Lot.Number == this.LotNumber.Value);
            }
            return predicate;
        }
    }
}
