/*
 * Holds a competition's total budget and its breakdown into distribution rows, each with an
 * optional year, amount and description. CompetitionAssistancePart wraps the entity as a single
 * part and its include query loads the rows with it.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity;
using System.Linq;
using AbInfrastructure.EntityData;
using AbInfrastructure.EntityData.Models;
using AbInfrastructure.Register;

namespace LanriZa.CompetitionModule.Models
{
    public class CompetitionAssistance : Entity
    {
        public decimal? TotalBudget { get; set; }
        public ICollection<CompetitionAssistanceDistribution> CompetitionAssistanceDistributions { get; set; }
        public CompetitionAssistance()
        {
            // Starting with an empty list lets new instances add rows without a null check.
            CompetitionAssistanceDistributions = new List<CompetitionAssistanceDistribution>();
        }
    }

    public class CompetitionAssistanceDistribution : Entity
    {
        public int? Year { get; set; }
        public decimal? Budget { get; set; }
        public string Description { get; set; }
        public string DescriptionAlt { get; set; }
        /// <summary>
        /// Non-nullable, so each row carries the id of the assistance record it belongs to.
        /// </summary>
        public int CompetitionAssistanceId { get; set; }
    }

    public class CompetitionAssistancePart : SinglePart<CompetitionAssistance>, IEntityIncludes<CompetitionAssistancePart>
    {
        public IQueryable<CompetitionAssistancePart> GetAggregateRootIncludes(IDbContext context)
        {
            return context.Set<CompetitionAssistancePart>()
              .AsQueryable()
              .Include(t => t.Entity.CompetitionAssistanceDistributions);
        }
    }
}
