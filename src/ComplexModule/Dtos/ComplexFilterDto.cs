/*
 * Builds the search predicate for complex commits from optional filter values. The predicate
 * starts as true, and each supplied criterion is ANDed onto it, so an empty filter matches every
 * commit. Name and keyword searches each pass both the main field and the alternative field. The
 * organization lists match when any organization part of the commit links to one of the listed lot
 * ids.
 */
using System;

using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using AbInfrastructure.EntityData.Models;
using AbInfrastructure.Register;
using LanriZa.ComplexModule.Models;
using LanriZa.Infrastructure.Commits;
using LanriZa.Infrastructure.Linq;
using LanriZa.Lots.ComplexModule.Nomenclatures.Models;

namespace LanriZa.ComplexModule.Dtos
{
    public class ComplexFilterDto : IFilter<ComplexCommit>
    {
        /// <summary>
        /// Offset and Limit are not read by GetPredicate.
        /// </summary>
        public int Offset { get; set; }

        public int Limit { get; set; }

        public string ComplexName { get; set; }
        public string ComplexKeywords { get; set; }
        public string Uic { get; set; }
        public int? LotNumber { get; set; }

        public string FirstLetter { get; set; }

        public ICollection<int?> OrganizationLotIds { get; set; }

        public ICollection<int?> FinancingOrganizationLotIds { get; set; }

        /// <summary>
        /// Both lists start empty so that GetPredicate can call Any on them directly.
        /// </summary>
        public ComplexFilterDto()
        {
            OrganizationLotIds = new List<int?>();
            FinancingOrganizationLotIds = new List<int?>();
        }

        public Expression<Func<ComplexCommit, bool>> GetPredicate()
        {
            var predicate = PredicateBuilder.True<ComplexCommit>();

            // Name and NameAlt are passed together so that one search text can be checked against
            // both names.
            if (!string.IsNullOrWhiteSpace(ComplexName))
            {
                var expressions = new List<Expression<Func<ComplexCommit, string>>>();

                expressions.Add(e => e.ComplexBasicPart.Entity.Name);
                expressions.Add(e => e.ComplexBasicPart.Entity.NameAlt);

                predicate = predicate.AndOrStringContains(expressions, ComplexName);
            }

            if (!string.IsNullOrWhiteSpace(ComplexKeywords))
            {
                var expressions = new List<Expression<Func<ComplexCommit, string>>>();

                expressions.Add(e => e.ComplexBasicPart.Entity.KeyWords);
                expressions.Add(e => e.ComplexBasicPart.Entity.KeyWordsAlt);

                predicate = predicate.AndOrStringContains(expressions, ComplexKeywords);
            }
            
            if (OrganizationLotIds.Any())
            {
                // For example, OrganizationLotIds {5} keeps a commit if any of its organization
                // parts has OrganizationLotId 5; the ids are int? to match the nullable lot-id
                // columns.
                predicate = predicate.And(
                    e => e.ComplexOrganizationParts.Any(
                        s => OrganizationLotIds.Contains(s.Entity.OrganizationLotId)));
            }

            if (FinancingOrganizationLotIds.Any())
            {
                predicate = predicate.And(
                    e => e.ComplexOrganizationParts.Any(
                        s => FinancingOrganizationLotIds.Contains(s.Entity.FinancingOrganizationLotId)));
            }

            // The stored names are lower-cased but FirstLetter is used as given, and the null
            // checks keep a missing Name or NameAlt from failing the comparison.
            if (!string.IsNullOrEmpty(FirstLetter))
            {
                predicate = predicate.And(
                    c => (c.ComplexBasicPart.Entity.Name != null &&
                          c.ComplexBasicPart.Entity.Name.ToLower().StartsWith(FirstLetter)) ||
                         (c.ComplexBasicPart.Entity.NameAlt != null &&
                          c.ComplexBasicPart.Entity.NameAlt.ToLower().StartsWith(FirstLetter)));
            }

            if (LotNumber.HasValue)
            {
                // The lot number is compared with the commit's lot, not with the commit id.
                predicate = predicate.And(e => e.Lot.Number == LotNumber.Value);
            }
            return predicate;
        }
    }
}
