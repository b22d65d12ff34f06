/*
 * Exposes language skill levels under api/Person/Nomenclature/LanguageSkillLevel. All actions come
 * from the generic NomenclatureController base.
 */
using AbInfrastructure.EntityData.Nomenclature;
using LanriZa.Infrastructure;
using System.Web.Http;

namespace LanriZa.ScientistModule
{
    [RoutePrefix("api/Person/Nomenclature/LanguageSkillLevel")]
    public class LanguageSkillLevelController : NomenclatureController<LanguageSkillLevel>
    {
        public LanguageSkillLevelController(RisDbContext context, IViewOrderService<LanguageSkillLevel> viewOrderService) : base(context, viewOrderService)
        {
        }
    }
}
