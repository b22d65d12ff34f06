/*
 * Exposes the project type nomenclature under api/Project/Nomenclature/ProjectType; every action
 * is inherited from NomenclatureController, which receives the context and view order service.
 */
using AbInfrastructure.EntityData.Nomenclature;
using LanriZa.Infrastructure;
using LanriZa.ProjectModule.Nomenclatures.Models;
using System.Web.Http;

namespace LanriZa.ProjectModule.Nomenclatures
{
    [RoutePrefix("api/Project/Nomenclature/ProjectType")]
    public class ProjectTypeController : NomenclatureController<ProjectType>
    {
        public ProjectTypeController(RisDbContext context, IViewOrderService<ProjectType> viewOrderService) : base(context, viewOrderService)
        {
        }
    }
}
