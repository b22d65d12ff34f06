/*
 * Carries paging values and search values for financed persons. GetPredicate turns the search
 * values into one expression over FinancedPersonCommit, which a query can apply.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using LanriZa.Infrastructure.DomainValidation;
using LanriZa.Infrastructure.Linq;
using LanriZa.FinancedPersonModule.Models;

namespace LanriZa.FinancedPersonModule.Dtos
{
    public class FinancedPersonFilterDto
    {
        public int Offset { get; set; }

        public int Limit { get; set; }

        public string FinancedPersonName { get; set; }

        public string Uic { get; set; }

        public int? LotNumber { get; set; }

        public string FirstLetter { get; set; }

        public Expression<Func<FinancedPersonCommit, bool>> GetPredicate()
        {
            // Starts from PredicateBuilder.True and then ANDs in one condition per filled search
            // value.
            var predicate = PredicateBuilder.True<FinancedPersonCommit>();

            // Null, empty or whitespace-only text adds no condition.
            if (!String.IsNullOrWhiteSpace(FinancedPersonName))
            {
                ICollection<Expression<Func<FinancedPersonCommit, string>>> fields = new List<Expression<Func<FinancedPersonCommit, string>>>();

                fields.Add(e => e.FinancedPersonBasicPart.Entity.Name);
                fields.Add(e => e.FinancedPersonBasicPart.Entity.NameAlt);

                // Both the Name and NameAlt fields of the basic part's entity are passed to
                // AndOrStringContains with the search text.
                predicate = predicate.AndOrStringContains(fields, FinancedPersonName);
            }

            if (!string.IsNullOrWhiteSpace(Uic))
            {
                predicate = predicate.AndStringContains(e => e.FinancedPersonBasicPart.Entity.Uic, Uic);
            }

            // A null LotNumber adds no lot condition. LotNumber 5, for example, keeps only commits
            // whose Lot.Number is 5.
            if (LotNumber != null)
            {
                predicate = predicate.And(e => e.Lot.Number == LotNumber);
            }

            return predicate;
        }
    }
}
