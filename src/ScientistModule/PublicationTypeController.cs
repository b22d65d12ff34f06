/*
 * Exposes publication types under api/Person/Nomenclature/PublicationType. All actions come from
 * the generic NomenclatureController base.
 */
using AbInfrastructure.EntityData.Nomenclature;
using LanriZa.Infrastructure;
using System.Web.Http;

namespace LanriZa.ScientistModule
{
    [RoutePrefix("api/Person/Nomenclature/PublicationType")]
    public class PublicationTypeController : NomenclatureController<PublicationType>
    {
        public PublicationTypeController(RisDbContext context, IViewOrderService<PublicationType> viewOrderService) : base(context, viewOrderService)
        {
        }
    }
}
