/*
 * Exposes the educational form nomenclature under api/Nomenclature/EducationalForm, adding no
 * actions of its own and relying entirely on the generic nomenclature controller it extends.
 */
namespace LanriZa
{
    using System.Web.Http;

    using LanriZa.Infrastructure;
    using LanriZa.Nomenclatures;

    using AbInfrastructure.EntityData.Nomenclature;

    /// <summary>
    /// Формы образования.
    /// </summary>
    [RoutePrefix("api/Nomenclature/EducationalForm")]
    public class EducationalFormController : NomenclatureController<EducationalForm>
    {
        /// <summary>
        /// Passes the database context and view order service straight to the base class;
        /// LanriZaModule registers both for Autofac to supply.
        /// </summary>
        public EducationalFormController(RisDbContext context, IViewOrderService<EducationalForm> viewOrderService) 
            : base(context, viewOrderService) { }
    }
}
