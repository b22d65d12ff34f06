/*
 * Web API endpoints for listing, creating, renaming and deleting departments, where a department
 * belongs to an organization lot through OrganizationLotId. Renaming and deleting first check
 * whether any published evaluation report refers to the department and, if so, call the domain
 * validator with a specific error code. Each action works directly on the shared RisDbContext and
 * saves at once.
 */
using LanriZa.EvaluationModule.Enums;
using LanriZa.EvaluationModule.Models;
using LanriZa.Infrastructure.DomainValidation;
using System.Linq;
using System.Web.Http;
using AbInfrastructure.EntityData.Linq;

namespace LanriZa.EvaluationModule
{
    [RoutePrefix("api/OrganizationDepartment")]
    public class DepartmentController : ApiController
    {
        private readonly RisDbContext context;
        private readonly DomainValidator validator;
        public DepartmentController(RisDbContext context, DomainValidator validator)
        {
            this.context = context;
            this.validator = validator;
        }

        [Route("{lotId:int}")]
        [HttpGet]
        public IHttpActionResult GetAll(int lotId)
        {
            // Returns every department of the lot, unpaged; an unknown lot id gives an empty list.
            var res = context.Departments.Where(e => e.OrganizationLotId == lotId).ToList();
            return Ok(res);
        }

        [Route("")]
        [HttpPost]
        public IHttpActionResult Post(Department model)
        {
            context.Departments.Add(model);
            context.SaveChanges();
            return Ok(model);
        }

        [Route("")]
        [HttpPut]
        public IHttpActionResult Update(Department model)
        {
            // The block applies whenever at least one published report's Basic.DepartmentId
            // matches; draft reports never block it.
            if (context.EvaluationReports.Any(e => e.Basic.DepartmentId == model.Id && e.State == EvaluationReportState.Published))
                validator.ThrowErrorMessage(SystemErrorCode.EvaluationReport_CannotUpdateDepartmentInPublishedReport);

            // First throws InvalidOperationException when no department has this id.
            var department = context.Departments.First(e => e.Id == model.Id);
            // Only Name is copied from the request, so other fields sent in the model are ignored.
            department.Name = model.Name;

            context.SaveChanges();

            return Ok(department);
        }

        [Route("{id:int}")]
        [HttpDelete]
        public IHttpActionResult Delete(int id)
        {
            if (context.EvaluationReports.Any(e => e.Basic.DepartmentId == id && e.State == EvaluationReportState.Published))
                validator.ThrowErrorMessage(SystemErrorCode.EvaluationReport_CannotDeleteDepartmentInPublishedReport);

            // The entity is loaded before removal so that its OrganizationLotId is still available
            // after saving.
            var department = context.Departments.First(e => e.Id == id);

            context.Departments.Remove(department);
            context.SaveChanges();

            // Returns the remaining departments of the same lot, so the caller gets the updated
            // list in one call.
            var res = context.Departments.Where(e => e.OrganizationLotId == department.OrganizationLotId).ToList();
            return Ok(res);
        }
    }
}
