/*
 * Holds paging and search criteria for purpose commits and builds one filter expression over
 * PurposeCommit from the name, organization lot and lot number criteria. It starts from
 * PredicateBuilder.True and chains a clause onto it for each of those criteria that has a value.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using LanriZa.Infrastructure;
using LanriZa.Infrastructure.Linq;
using LanriZa.PurposeModule.Models;

#endregion

namespace LanriZa.PurposeModule.Dtos
{
    public class PurposeFilterDto 
    {
        public int Offset { get; set; }
        public int Limit { get; set; }

        public string PurposeName { get; set; }
        public int? OrganizationLotId { get; set; }
        public DateTime? StartDateFrom { get; set; }
        public DateTime? StartDateTo { get; set; }
        public DateTime? EndDateFrom { get; set; }
        public DateTime? EndDateTo { get; set; }

        public int? LotNumber { get; set; }

        public string FirstLetter { get; set; }

		/// <summary>
		/// A null or whitespace name and null ids add no clause, so with none of them set the
		/// result is just the starting predicate.
		/// </summary>
		public Expression<Func<PurposeCommit, bool>> GetPredicate()
        {
            Expression<Func<PurposeCommit, bool>> predicate = PredicateBuilder.True<PurposeCommit>();

            if (!string.IsNullOrWhiteSpace(PurposeName))
            {
                // Both the entity's Name and NameAlt selectors are passed with the search text to
                // AndOrStringContains.
                var keys = new List<Expression<Func<PurposeCommit, string>>>
                        {
                            e => e.PurposeBasicPart.Entity.Name,
                            e => e.PurposeBasicPart.Entity.NameAlt
                        };

                predicate = predicate.AndOrStringContains(keys, PurposeName);
            }

            if (OrganizationLotId.HasValue)
            {
                predicate = predicate.AndEquals<PurposeCommit, int>(e => e.PurposeBasicPart.Entity.OrganizationLotId, OrganizationLotId);
            }

            if (LotNumber.HasValue)
            {
                // The lambda reads LotNumber.Value through this object rather than copying the
                // value, so the expression uses whatever the property holds when it runs.
                predicate = predicate.And(e => e.Lot.Number == LotNumber.Value);
            }

            return predicate;
        }
    }
}
