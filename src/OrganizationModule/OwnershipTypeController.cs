/*
 * Serves ownership types under their own route, inheriting every action of the generic
 * nomenclature controller unchanged.
 */
using LanriZa.Infrastructure;
using System.Linq.Expressions;
using System.Web.Http;
using AbInfrastructure.EntityData.Nomenclature;
using LanriZa.Infrastructure.Linq;
using LanriZa.OrganizationModule;

namespace LanriZa.OrganizationModule
{
    [RoutePrefix("api/Organization/Nomenclature/OwnershipType")]
    public class OwnershipTypeController : NomenclatureController<OwnershipType>
    {
        /// <summary>
        /// Only forwards the context and the view-order service to the base.
        /// </summary>
        public OwnershipTypeController(RisDbContext context
            , IViewOrderService<OwnershipType> viewOrderService) : base(context, viewOrderService)
        {
        }
    }
}
