/*
 * Read-only Web API endpoint that lists the priority parts of a program lot's current commit. The
 * lotId comes from the query string. CustomLogicService.GetActualCommit picks the commit, and its
 * Id filters ProgramPriorityParts, each loaded with its ProgramPriority entity.
 */
using System.Data.Entity;
using System.Net.Http;
using System.Linq;
using System.Web.Http;
using LanriZa.ProgramModule.Models;
using LanriZa.Infrastructure.RegisterServices;
using AbInfrastructure.Register;
using LanriZa.ProgramModule.Dtos;
using LanriZa.ActionWorkflows.Services;
using LanriZa.FinancingOrganizationModule.Models;
using LanriZa.Infrastructure.Permissions;
using LanriZa.Nomenclatures;
using LanriZa.Infrastructure.DomainValidation;
using AbInfrastructure.EntityData;
using LanriZa.Infrastructure.Commits;
using Dapper;
using LanriZa.Integrations.EmsIntegration;
using LanriZa.ProgramModule.Enums;
using LanriZa.Services;

namespace LanriZa.ProgramModule
{
    [RoutePrefix("api/ProgramPriorityPartNomenclature")]
    public class ProgramPriorityPartNomenclatureController : ApiController
    {
        private readonly RisDbContext context;
        public ProgramPriorityPartNomenclatureController(RisDbContext context)
        {
            this.context = context;
        }

        #region Queries

        [Route("")]
        public IHttpActionResult GetAllPriorityByCommitId(int lotId)
        {
            var programCommitId = CustomLogicService.GetActualCommit<ProgramCommit>(lotId, true, context).Id;

            var query = context
                .ProgramPriorityParts.Include(t => t.Entity)
                .Where(t => t.CommitId == programCommitId);
            // The query is returned unexecuted and runs when the response is serialized, so the
            // context must still be open at that point.
            return Ok(query);
        }
        #endregion
    }

}
