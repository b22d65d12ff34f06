/*
 * Holds a competition's name, description and web page, with the name and description in primary
 * and Alt forms, and links the competition to a financing organization through a lot id.
 * CompetitionBasicPart wraps it as a single part of a commit.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity;
using System.Linq;
using LanriZa.FinancingOrganizationModule.Models;
using AbInfrastructure.EntityData;
using AbInfrastructure.EntityData.Models;
using AbInfrastructure.Register;

namespace LanriZa.CompetitionModule.Models
{
    public class CompetitionBasic : Entity
    {
        public int? FinancingOrganizationLotId { get; set; }
        /// <summary>
        /// Not mapped: only the lot id is stored, and EF never fills this commit, so it stays null
        /// unless code sets it.
        /// </summary>
        [NotMapped]
        public FinancingOrganizationCommit FinancingOrganizationCommit { get; set; }
        public string Name { get; set; }
        public string NameAlt { get; set; }
        public string Description { get; set; }
        public string DescriptionAlt { get; set; }
        public string WebPageUrl { get; set; }
    }

    public class CompetitionBasicPart : SinglePart<CompetitionBasic>, IEntityIncludes<CompetitionBasicPart>
    {
        public IQueryable<CompetitionBasicPart> GetAggregateRootIncludes(IDbContext context)
        {
            return context.Set<CompetitionBasicPart>()
              .AsQueryable()
              .Include(t => t.Entity);
        }
    }
}
