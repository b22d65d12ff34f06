/*
 * Adds contestant fields to FinancingOrganizationOtherContestant and defines its Part wrapper,
 * whose query eagerly loads each part's Entity. A contestant refers to a financing organization
 * lot or an organization lot by nullable id, while the matching commit objects are NotMapped
 * properties that Entity Framework neither stores nor loads.
 */
using System.Linq;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity;
using AbInfrastructure.EntityData;
using AbInfrastructure.EntityData.Models;
using AbInfrastructure.Register;
using LanriZa.OrganizationModule;
using LanriZa.ProgramModule.Enums;

namespace LanriZa.FinancingOrganizationModule.Models.Parts;

public partial class FinancingOrganizationOtherContestant : Entity
{
    public ContestantType? ContestantType { get; set; }

    /// <summary>
    /// Nullable lot reference stored as a plain column; the commit it leads to is held separately
    /// below.
    /// </summary>
    public int? FinancingOrganizationLotId { get; set; }

    /// <summary>
    /// NotMapped, so this is not a column or navigation property; it stays null unless other code
    /// fills it after loading.
    /// </summary>
    [NotMapped]
    public FinancingOrganizationCommit FinancingOrganizationCommit { get; set; }

    public int? OrganizationLotId { get; set; }

    /// <summary>
    /// Also NotMapped, the counterpart of OrganizationLotId, and likewise filled only by code.
    /// </summary>
    [NotMapped]
    public OrganizationCommit OrganizationCommit { get; set; }

    public string NameRND { get; set; }
    public string NameRNDAlt { get; set; }
    public string ProjectPositionName { get; set; }
    public string ProjectPositionNameAlt { get; set; }
}

public class FinancingOrganizationOtherContestantPart : Part<FinancingOrganizationOtherContestant>,
    IEntityIncludes<FinancingOrganizationOtherContestantPart>
{
    /// <summary>
    /// Same include pattern as the other parts: the query loads each part with its contestant
    /// Entity.
    /// </summary>
    public IQueryable<FinancingOrganizationOtherContestantPart> GetAggregateRootIncludes(IDbContext context) =>
        context.Set<FinancingOrganizationOtherContestantPart>().AsQueryable().Include(t => t.Entity);
}
