/*
 * Serves the category nomenclature under api/Complex/Nomenclature/Category, using the generic
 * nomenclature controller and its view-order service for all behaviour.
 */
using System.Web.Http;
using AbInfrastructure.EntityData.Nomenclature;
using LanriZa.ComplexModule.Nomenclatures.Models;
using LanriZa.Infrastructure;

namespace LanriZa.ComplexModule.Nomenclatures
{
    [RoutePrefix("api/Complex/Nomenclature/Category")]
    public class CategoryController : NomenclatureController<Category>
    {
        public CategoryController(RisDbContext context, IViewOrderService<Category> viewOrderService) : base(context,
            viewOrderService)
        {
        }
    }
}
