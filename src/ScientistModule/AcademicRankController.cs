/*
 * Exposes academic rank nomenclature under api/Person/Nomenclature/AcademicRank. All actions and
 * data access come from the generic NomenclatureController base.
 */
using AbInfrastructure.EntityData.Nomenclature;
using LanriZa.Infrastructure;
using System.Web.Http;

namespace LanriZa.ScientistModule
{
    [RoutePrefix("api/Person/Nomenclature/AcademicRank")]
    public class AcademicRankController : NomenclatureController<AcademicRank>
    {
        public AcademicRankController(RisDbContext context, IViewOrderService<AcademicRank> viewOrderService) : base(context, viewOrderService)
        {
        }
    }
}
