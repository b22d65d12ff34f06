/*
 * Exposes honorable title nomenclature under api/Person/Nomenclature/HonorableTitle. The type
 * comes from the ScientistModule nomenclature models, and every action is inherited from
 * NomenclatureController.
 */
using AbInfrastructure.EntityData.Nomenclature;
using LanriZa.Infrastructure;
using LanriZa.ScientistModule.Nomenclatures.Models;
using System.Web.Http;

namespace LanriZa.ScientistModule
{
    [RoutePrefix("api/Person/Nomenclature/HonorableTitle")]
    public class HonorableTitleController : NomenclatureController<HonorableTitle>
    {
        public HonorableTitleController(RisDbContext context, IViewOrderService<HonorableTitle> viewOrderService) : base(context, viewOrderService)
        {
        }
    }
}
