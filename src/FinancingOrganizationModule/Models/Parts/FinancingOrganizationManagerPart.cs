/*
 * Defines a plain name and position holder for a financing organization manager and the Part
 * wrapper for FinancingOrganizationManager, whose query helper loads each part together with its
 * Entity.
 */
using System.Linq;
using System.Data.Entity;
using AbInfrastructure.EntityData;
using AbInfrastructure.EntityData.Models;
using AbInfrastructure.Register;

namespace LanriZa.FinancingOrganizationModule.Models.Parts;
/// <summary>
/// Name and position in two variants, with no query logic of its own.
/// </summary>
public class FinancingOrganizationManagerDO
{
    public string Name { get; set; }

    public string NameAlt { get; set; }

    public string Position { get; set; }

    public string PositionAlt { get; set; }
}
public class FinancingOrganizationManagerPart : Part<FinancingOrganizationManager>, IEntityIncludes<FinancingOrganizationManagerPart>
{
    public IQueryable<FinancingOrganizationManagerPart> GetAggregateRootIncludes(IDbContext context)
    {
        // Returns an unexecuted query; the Include makes each part arrive with its Entity.
        return context.Set<FinancingOrganizationManagerPart>().AsQueryable().Include(t => t.Entity);
    }
}
