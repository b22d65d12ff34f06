/*
 * Turns the optional search fields into one LINQ expression over FinancedOrganizationCommit. It
 * starts from an always-true predicate and adds a clause for each field that is set, so an empty
 * filter matches every commit.
 */
using LanriZa.FinancedOrganizationModule.Models;
using LanriZa.Infrastructure.Linq;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace LanriZa.FinancedOrganizationModule.Dtos
{
    public class FinancedOrganizationFilterDto
    {
        public int Offset { get; set; }

        public int Limit { get; set; }

        public string FinancedOrganizationName { get; set; }

        public string Uic { get; set; }

        public int? LotNumber { get; set; }

        public string FirstLetter { get; set; }

        public Expression<Func<FinancedOrganizationCommit, bool>> GetPredicate()
        {
            var predicate = PredicateBuilder.True<FinancedOrganizationCommit>();

            if (!string.IsNullOrWhiteSpace(FinancedOrganizationName))
            {               
                // Both the Name and NameAlt selectors are handed to AndOrStringContains together
                // with the search text, so the name search looks at both name fields.
                var expressions = new List<Expression<Func<FinancedOrganizationCommit, string>>>
                {
                    e => e.FinancedOrganizationBasicPart.Entity.Name,
                    e => e.FinancedOrganizationBasicPart.Entity.NameAlt
                };
                predicate = predicate.AndOrStringContains(expressions, FinancedOrganizationName);
            }

            if (!string.IsNullOrWhiteSpace(Uic))
            {
                predicate = predicate.AndStringContains(e => e.FinancedOrganizationBasicPart.Entity.Uic, Uic);
            }

            // Whitespace-only text counts as not set for the name and Uic. LotNumber is tested
            // only with HasValue, so a value of 0 still filters on lot number 0.
            if (LotNumber.HasValue)
            {
                predicate = predicate.And(e => e.Lot.Number == LotNumber.Value);
            }

            return predicate;
        }
    }
}
