/*
 * Serves the area-of-activity nomenclature under api/Complex/Nomenclature/AreaOfActivity. All
 * behaviour comes from the generic nomenclature controller and its view-order service.
 */
using System.Web.Http;
using AbInfrastructure.EntityData.Nomenclature;
using LanriZa.Infrastructure;
using LanriZa.Lots.ComplexModule.Nomenclatures.Models;

namespace LanriZa.ComplexModule.Nomenclatures
{
    [RoutePrefix("api/Complex/Nomenclature/AreaOfActivity")]
    public class AreaOfActivityController : NomenclatureController<AreaOfActivity>
    {
        public AreaOfActivityController(RisDbContext context, IViewOrderService<AreaOfActivity> viewOrderService) : base(context,
            viewOrderService)
        {
        }
    }
}
