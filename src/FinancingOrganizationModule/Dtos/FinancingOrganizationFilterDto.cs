/*
 * Carries paging and search fields for financing organization commits and turns them into a LINQ
 * predicate. GetPredicate starts from an always-true expression and ANDs one clause per filled
 * field, so a filter with nothing set matches every commit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using LanriZa.FinancingOrganizationModule.Models;
using LanriZa.Infrastructure.Linq;

namespace LanriZa.FinancingOrganizationModule.Dtos;
public class FinancingOrganizationFilterDto
{
    /// <summary>
    /// The lists start empty so GetPredicate can call Any on them when a caller sets none.
    /// </summary>
    public FinancingOrganizationFilterDto()
    {
        ProgramCommitIds = new List<int?>();
        CompetitionCommitIds = new List<int?>();
        FinancingOrganizationLotIds = new List<int?>();
    }

    public int Offset { get; set; }

    public int Limit { get; set; }

    public string FinancingOrganizationName { get; set; }

    public string Uic { get; set; }

    public int? LotNumber { get; set; }

    public string FirstLetter { get; set; }

    public ICollection<int?> ProgramCommitIds { get; set; }

    public ICollection<int?> CompetitionCommitIds { get; set; }

    public ICollection<int?> FinancingOrganizationLotIds { get; set; }

    public Expression<Func<FinancingOrganizationCommit, bool>> GetPredicate()
    {
        var result = PredicateBuilder.True<FinancingOrganizationCommit>();

        if (!string.IsNullOrWhiteSpace(FinancingOrganizationName))
        {
            // A name matches when either Name or NameAlt contains the text; AndOrStringContains
            // joins the two selectors with OR and the result with AND.
            ICollection<Expression<Func<FinancingOrganizationCommit, string>>> selectors =
                new List<Expression<Func<FinancingOrganizationCommit, string>>>
                {
                    e => e.FinancingOrganizationBasicPart.Entity.Name,
                    e => e.FinancingOrganizationBasicPart.Entity.NameAlt
                };

            result = result.AndOrStringContains(selectors, FinancingOrganizationName);
        }

        if (!string.IsNullOrWhiteSpace(Uic))
        {
            result = result.AndStringContains(e => e.FinancingOrganizationBasicPart.Entity.Uic, Uic);
        }



        // Either id list being non-empty adds a filter on FinancingOrganizationLotIds, not on the
        // program or competition ids; if that lot list is empty, Contains is false and no commit
        // matches.
        if (ProgramCommitIds.Any() || CompetitionCommitIds.Any())
        {
            result = result.And(e =>
                FinancingOrganizationLotIds.Contains(e.LotId)
            );

        }

        if (LotNumber.HasValue)
        {
            // The lot number is compared for equality, unlike the text fields, which use contains.
            result = result.And(e => e.Lot.Number == LotNumber.Value);
        }

        return result;
    }
}
