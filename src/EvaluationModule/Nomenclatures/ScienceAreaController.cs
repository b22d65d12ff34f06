/*
 * Exposes the evaluation science area nomenclature over Web API under
 * api/Nomenclature/EvaluationScienceArea. The generic NomenclatureV2Controller base, typed to
 * EvaluationScienceArea with NomenclatureFilter, supplies every endpoint.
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
    [RoutePrefix("api/Nomenclature/EvaluationScienceArea")]
    public class ScienceAreaController : NomenclatureV2Controller<EvaluationScienceArea, NomenclatureFilter>
    {
        /// <summary>
        /// Adds no logic of its own and hands all dependencies to the base controller.
        /// </summary>
        public ScienceAreaController(IDbContext context, DomainValidator domainValidator, IViewOrderService<EvaluationScienceArea> viewOrderService, ActionWorkflowService actionWorkflowService) : base(context, domainValidator, viewOrderService, actionWorkflowService)
        {
        }
    }
}
