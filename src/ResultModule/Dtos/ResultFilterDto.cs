/*
 * Turns optional search criteria into one LINQ expression over ResultCommit that a query can use
 * as its filter. GetPredicate starts from a predicate that is always true. It then ANDs one clause
 * for each criterion that is set. Text left null or whitespace and ids left null add nothing, so
 * an empty filter matches every commit. Each text criterion is checked against a field together
 * with its Alt counterpart.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using LanriZa.Infrastructure.Linq;
using LanriZa.ResultModule.Enums;
using LanriZa.ResultModule.Models;

namespace LanriZa.ResultModule.Dtos
{
    public class ResultFilterDto
    {
        public int Offset { get; set; }
        public int Limit { get; set; }


        public string ResultName { get; set; }
        public ResultType? ResultType { get; set; }
        public int? OrganizationLotId { get; set; }
        public int? ProjectLotId { get; set; }



        public string Authors { get; set; }
        public string Description { get; set; }
        public int? LotNumber { get; set; }

        public string FirstLetter { get; set; }

        /// <summary>
        /// Builds the filter step by step; each set criterion narrows the result further, since all
        /// clauses are joined with AND.
        /// </summary>
        public Expression<Func<ResultCommit, bool>> GetPredicate()
        {
            // Starting from True lets each clause be appended the same way; with no criteria set,
            // this unchanged true predicate is what gets returned.
            var predicate = PredicateBuilder.True<ResultCommit>();

            if (!String.IsNullOrWhiteSpace(ResultName))
            {
                var nameFeilds = new List<Expression<Func<ResultCommit, string>>>
                {
                    e => e.ResultBasicPart.Entity.Name,
                    e => e.ResultBasicPart.Entity.NameAlt,
                };
                // The name and its Alt field are passed together, so the term is checked against
                // the pair rather than a single column.
                predicate = predicate.AndOrStringContains(nameFeilds, ResultName);
            }

            if (ResultType != null)
            {
                // Both sides are nullable here, and the clause is added only after the null check
                // above.
                predicate = predicate.AndEquals(e => e.ResultBasicPart.Entity.ResultType, ResultType);
            }
            

            if (OrganizationLotId != null)
            {
                predicate = predicate.AndEquals(e => e.ResultBasicPart.Entity.OrganizationLotId, OrganizationLotId);
            }

            if (ProjectLotId != null)
            {
                predicate = predicate.AndEquals(e => e.ResultBasicPart.Entity.ProjectLotId, ProjectLotId);
            }

            if (!String.IsNullOrWhiteSpace(Authors))
            {
                var nameFeilds = new List<Expression<Func<ResultCommit, string>>>
                {
                    e => e.ResultAuthorPart.Entity.AuthorsNames,
                    e => e.ResultAuthorPart.Entity.AuthorsNamesAlt,
                };
                predicate = predicate.AndOrStringContains(nameFeilds, Authors);
            }            

            if (!String.IsNullOrWhiteSpace(Description))
            {
                var nameFeilds = new List<Expression<Func<ResultCommit, string>>>
                {
                    e => e.ResultBasicPart.Entity.Description,
                    e => e.ResultBasicPart.Entity.DescriptionAlt,
                };
                predicate = predicate.AndOrStringContains(nameFeilds, Description);
            }
            if (LotNumber != null)
            {
                // This clause compares the lot's Number directly; LotNumber.Value is safe to read
                // only because of the null check just above.
                predicate = predicate.And(e => e.Lot.Number == LotNumber.Value);
            }

            return predicate;
        }

    }
    
}
