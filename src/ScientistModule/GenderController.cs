/*
 * Exposes gender nomenclature under api/Person/Nomenclature/Gender. All actions come from the
 * generic NomenclatureController base.
 */
using AbInfrastructure.EntityData.Nomenclature;
using LanriZa.Infrastructure;
using System.Web.Http;

namespace LanriZa.ScientistModule
{
    [RoutePrefix("api/Person/Nomenclature/Gender")]
    public class GenderController : NomenclatureController<Gender>
    {
        public GenderController(RisDbContext context, IViewOrderService<Gender> viewOrderService) : base(context, viewOrderService)
        {
        }
    }
}
