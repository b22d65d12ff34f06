/*
 * Exposes the evaluation index type nomenclature over Web API under
 * api/Nomenclature/EvaluationIndexType. All endpoint behaviour comes from the generic
 * NomenclatureV2Controller base, typed to EvaluationIndexType with the standard
 * NomenclatureFilter.
 */
using AbInfrastructure.EntityData;
using AbInfrastructure.EntityData.Nomenclature;
using LanriZa.ActionWorkflows.Services;
using LanriZa.EvaluationModule.Nomenclatures.Models;
using LanriZa.Infrastructure;
using LanriZa.Infrastructure.DomainValidation;
using LanriZa.Nomenclatures.Dtos;
using System.Web.Http;

namespace LanriZa.EvaluationModule.Nomenclatures
{
    [RoutePrefix("api/Nomenclature/EvaluationIndexType")]
    public class IndexTypeController : NomenclatureV2Controller<EvaluationIndexType, NomenclatureFilter>
    {
        /// <summary>
        /// The constructor only forwards its dependencies to the base controller.
        /// </summary>
        public IndexTypeController(IDbContext context, DomainValidator domainValidator, IViewOrderService<EvaluationIndexType> viewOrderService, ActionWorkflowService actionWorkflowService) : base(context, domainValidator, viewOrderService, actionWorkflowService)
        {
        }
    }
}
