/*
 * Stores one contact person of a competition, with a name, phone and email. CompetitionPersonPart
 * derives from Part rather than SinglePart, and CompetitionCommit maps a collection of these parts
 * through CommitId. Its include query loads each part's entity.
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
    public class CompetitionPerson : Entity
    {
        public string Name { get; set; }
        public string Phone { get; set; }
        public string Email { get; set; }
    }

    public class CompetitionPersonPart : Part<CompetitionPerson>, IEntityIncludes<CompetitionPersonPart>
    {
        public IQueryable<CompetitionPersonPart> GetAggregateRootIncludes(IDbContext context)
        {
            return context.Set<CompetitionPersonPart>()
              .AsQueryable()
              .Include(t => t.Entity);
        }
    }
}
