/*
 * Exposes an HTTP export and import of an organization lot and its projects as one JSON document.
 * Export checks read permission, logs an action workflow entry, then builds an
 * OrganizationApplication from the organization and its projects, both looked up by the
 * organization's number. Import reads the first multipart part as JSON, resolves the organization
 * by number, checks edit rights and requires a draft group modification for that same
 * organization. It then opens modification commits for the organization and for each changed or
 * new project, fills them through the import service, and logs workflow entries. Problems that
 * skip one project are collected and returned with status 200.
 */
using AbInfrastructure.Register;
using LanriZa.Application.Models;
using LanriZa.Application.Services;
using LanriZa.AuthorizedRepresentative.GroupModificationModule.Models;
using LanriZa.Infrastructure;
using LanriZa.Infrastructure.DomainValidation;
using LanriZa.Infrastructure.OAuth;
using LanriZa.Infrastructure.Permissions;
using LanriZa.Infrastructure.RegisterServices;
using LanriZa.Lots.OrganizationModule.Services;
using LanriZa.Lots.ProjectModule;
using LanriZa.Lots.ScientistModule;
using LanriZa.OrganizationModule;
using LanriZa.ActionWorkflows.Services;
using LanriZa.ProjectModule.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using Newtonsoft.Json.Linq;
using LanriZa.Lots.ProjectModule.Dtos;
using LanriZa.ActionWorkflows.Models;

namespace LanriZa.Application
{
    /// <summary>
    /// Контролер за приложения
    /// </summary>
    [RoutePrefix("api/Application")]
    public class ApplicationController : ApiController
    {
        /// <summary>
        /// The context is also passed into every export and import service call, so their reads and
        /// writes go through the context that this controller saves with SaveChanges.
        /// </summary>
        private readonly RisDbContext context;
        private readonly PermissionVerificator permissionVerificator;
        private readonly ApplicationExportService appExpService;
        private readonly ApplicationImportService appImpService;
        private readonly OrganizationLotService organizationLotService;
        private readonly ScientistLotService scientistLotService;
        private readonly ProjectLotService projectLotService;
        private readonly DomainValidator validator;
        private readonly ScientistPublicationService publicationService;
        private readonly ActionWorkflowService actionWorkflowService;
        private readonly UserContext userContext;

        public ApplicationController(RisDbContext context, OrganizationLotService organizationLotService, PermissionVerificator permissionVerificator, ApplicationExportService appExpService, ApplicationImportService appImpService, ScientistLotService scientistLotService, ProjectLotService projectLotService, DomainValidator validator, ScientistPublicationService publicationService, ActionWorkflowService actionWorkflowService, UserContext userContext)
        {
            this.context = context;
            this.permissionVerificator = permissionVerificator;
            this.appExpService = appExpService;
            this.appImpService = appImpService;
            this.organizationLotService = organizationLotService;
            this.scientistLotService = scientistLotService;
            this.projectLotService = projectLotService;
            this.validator = validator;
            this.publicationService = publicationService;
            this.actionWorkflowService = actionWorkflowService;
            this.userContext = userContext;
        }
        /// <summary>
        /// Експорт на организация
        /// </summary>
        /// <param name="organizationLotId"></param>
        /// <returns></returns>
        [HttpGet]
        [Route("OrganizationExport/{organizationLotId:int}")]
        public IHttpActionResult Get(int organizationLotId)
        {
            // Permission is checked against the lot Id before the lot's number is read.
            permissionVerificator.Verify("registerRnd#read", organizationLotId, typeof(OrganizationLot));

            // Single throws if no lot has this Id, so an unknown Id never reaches the export code.
            var orgNumber = context.OrganizationLots.Single(e => e.Id == organizationLotId).Number;

            var actionWflow = new ActionWorkflow()
            {
                OrganizationLotId = organizationLotId,
                Note = $"ExcelExport: Извършен е експорт на организация с номер {orgNumber}"
            };
            // The export is logged before any export data is built.
            actionWorkflowService.Create(actionWflow);

            // Both export calls take the organization's number, not its Id, and read through the
            // controller's context.
            var organizationApplication = new OrganizationApplication
            {
                OrganizationLotNumber = orgNumber,
                OrganizationDto = appExpService.ExportOrganization(orgNumber, context),
                ProjectDtos = appExpService.ExportOrganizationProjects(orgNumber, context),
            };
             
            return Ok(organizationApplication);
        }
        /// <summary>
        /// Импорт на организация
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        [Route("OrganizationImport")]
        public async Task<HttpResponseMessage> OrganizationImport([FromUri] int groupModificationId)
        {
            // Errors that skip a project or the whole import are gathered here and sent back in
            // the body of a 200 response, not raised as exceptions.
            var importErrors = new List<OrganizationImportErrorDto>();

            // A request that is not multipart is rejected with 415 before its body is read.
            if (!Request.Content.IsMimeMultipartContent())
            {
                throw new HttpResponseException(HttpStatusCode.UnsupportedMediaType);
            }

            var multipart = await Request.Content.ReadAsMultipartAsync();
            // Only the first part is read and any further parts are ignored; First throws if the
            // request has no parts.
            var jsonContent = multipart.Contents.First();
            string jsonContentString = await jsonContent.ReadAsStringAsync();
            // The JSON format error is raised before any parsing or database lookup.
            if (!CheckVerificationService.IsValidJson(jsonContentString))
            {
                validator.ThrowErrorMessage(SystemErrorCode.Json_WrongFormatOrFile);
            }

            var orgApplication = JObject.Parse(jsonContentString).ToObject<OrganizationApplication>();

            //When organization does not exists in registry
            var organization = context.OrganizationLots.SingleOrDefault(e => e.Number == orgApplication.OrganizationLotNumber);

            // An unknown organization number ends the import at once, with one
            // OrganizationNotFound error and no changes written.
            if (organization == null)
            {
                importErrors.Add(new OrganizationImportErrorDto
                {
                    Text = $"{orgApplication.OrganizationLotNumber}",
                    ErrorType = OrganizationImportErrorType.OrganizationNotFound
                });

                return Request.CreateResponse(HttpStatusCode.OK, importErrors);
            }

            //Ако има права за редакция
            permissionVerificator.Verify("registerRnd#edit", organization.Id, typeof(OrganizationLot));

            // Ако работната група не е активна или нямм такава Organization
            var groupModification = context.GroupModifications.SingleOrDefault(e => e.Id == groupModificationId && e.LotType == AuthorizedRepresentative.LotType.ScientificOrganization && e.State == GroupModificationState.Draft);
            // The group modification must exist as a draft of type ScientificOrganization and must
            // belong to the organization named in the file. A draft for another organization is
            // treated the same as a missing one.
            if (groupModification == null || groupModification.LotId != organization.Id)
            {
                validator.ThrowErrorMessage(SystemErrorCode.Import_CannotUpdateLotWhenDifferent);
            }

            //When organization exists in registry
            int? actionWorkflowParentId = null;
            // This entry is only persisted when organization changes are imported. Otherwise it is
            // never created, and project entries get a null ParentId.
            var actionWorkflow = new ActionWorkflow()
            {
                OrganizationLotId = organization.Id,
                Note = $"ExcelImport: Извършен е импорт на организация с номер {orgApplication.OrganizationLotNumber}"
            };

            if (orgApplication.OrganizationDto != null)
            {
                // The organization part is skipped when the import service reports no changes, so
                // no organization commit is opened.
                if (appImpService.CheckIfOrganizationHasChanges(orgApplication.OrganizationDto))
                {
                    // Five basic fields count as required, and a value of only spaces counts as
                    // empty. For example, a blank ShortName blocks the import only when the state
                    // is Approved.
                    bool isEmptyRequiredFields = string.IsNullOrWhiteSpace(orgApplication.OrganizationDto?.OrganizationBasic?.Name?.Trim())
                        || string.IsNullOrWhiteSpace(orgApplication.OrganizationDto?.OrganizationBasic?.NameAlt?.Trim())
                        || string.IsNullOrWhiteSpace(orgApplication.OrganizationDto?.OrganizationBasic?.ShortName?.Trim())
                        || string.IsNullOrWhiteSpace(orgApplication.OrganizationDto?.OrganizationBasic?.ShortNameAlt?.Trim())
                        || string.IsNullOrWhiteSpace(orgApplication.OrganizationDto?.OrganizationBasic?.Uic?.Trim());
                    if (isEmptyRequiredFields && orgApplication.OrganizationDto?.OrganizationBasic?.State == PartState.Approved)
                    {
                        validator.ThrowErrorMessage(SystemErrorCode.Lot_RequiredFieldsForUpdate);
                    }

                    // StartModification returns the commit that the imported data is written into.
                    // It is tied to the group modification and saved before its Id is passed to
                    // ImportOrganization.
                    var organizationCommitModification = organizationLotService.StartModification(organization.Id);
                    organizationCommitModification.GroupModificationId = groupModificationId;
                    context.SaveChanges();
                    appImpService.ImportOrganization(orgApplication.OrganizationDto, organizationCommitModification.Id, context, importErrors);
                    actionWorkflowService.Create(actionWorkflow);

                    // The Id is read after Create so that project workflow entries can point to
                    // the organization entry as their parent.
                    actionWorkflowParentId = actionWorkflow.Id;
                }
            }

            if (orgApplication.ProjectDtos != null)
            {
                // Projects are dropped if they have no organization commit, or if they are
                // approved under a different organization number. For example, with organization
                // 7, an approved project of organization 5 is dropped but a non-approved one is
                // kept. ToList makes a copy first, so removing items does not change the list
                // being enumerated.
                orgApplication.ProjectDtos.Where(e => e.ProjectBasic.OrganizationCommit == null || (e.ProjectBasic?.OrganizationCommit?.Number != orgApplication.OrganizationLotNumber && e.ProjectBasic.State == PartState.Approved)).ToList()
                    .ForEach(s => orgApplication.ProjectDtos.Remove(s));

                foreach (var project in orgApplication.ProjectDtos)
                {
                    // Проверка дали са влезли необходимите данни
                    if (string.IsNullOrWhiteSpace(project.ProjectBasic?.Name?.Trim())
                        || string.IsNullOrWhiteSpace(project.ProjectBasic?.NameAlt?.Trim())
                        || project.ProjectBasic?.OrganizationCommit?.Number == null)
                    {
                        // Missing required project fields stop the whole import only for approved
                        // projects; other projects go on.
                        if (project.ProjectBasic?.State == PartState.Approved)
                        {
                            validator.ThrowErrorMessage(SystemErrorCode.Lot_RequiredFieldsForUpdate);
                        }
                    }

                    // A project with a lot number updates an existing project. A project without
                    // one is created as a new project.
                    if (project.ProjectLotNumber.HasValue)
                    {
                        // An existing project with no detected changes is skipped silently, with
                        // no commit and no workflow entry.
                        if (appImpService.CheckIfProjectHasChanges(project))
                        {
                            // The lot is found by its number, and a number that matches no lot
                            // becomes a ProjectNotFound error.
                            int? projectLotId = context.ProjectLots.SingleOrDefault(e => e.Number == project.ProjectLotNumber)?.Id;

                            if (!projectLotId.HasValue)
                            {
                                importErrors.Add(new OrganizationImportErrorDto
                                {
                                    Text = $"{project.ProjectLotNumber}",
                                    ErrorType = OrganizationImportErrorType.ProjectNotFound
                                });

                                // continue moves on to the next project, so one missing project
                                // does not stop the rest of the import.
                                continue;
                            }

                            //Ако има права за редакция на проекта
                            permissionVerificator.Verify("registerRnd#edit", projectLotId.Value, typeof(ProjectLot));

                            // A project that already has a commit in this group modification is
                            // reported and skipped, so it does not get a second commit in the same
                            // group.
                            if (context.ProjectCommits.Any(e => e.GroupModificationId == groupModificationId && e.LotId == projectLotId))
                            {
                                importErrors.Add(new OrganizationImportErrorDto
                                {
                                    Text = $"{project.ProjectLotNumber}",
                                    ErrorType = OrganizationImportErrorType.ProjectInCurrentGroupModification
                                });

                                continue;
                            }

                            //Проверка за: Проекта да е актуален и в момента да няма друго редактиране                          
                            ProjectCommit projectCommitModification = null;
                            // Only an error that the commit already has a modification is turned
                            // into a ProjectNotActual entry. Any other DomainErrorException is
                            // rethrown by the bare throw, and other exception types are not caught
                            // here.
                            try
                            {
                                projectCommitModification = projectLotService.StartModification(projectLotId.Value);
                            }
                            catch (DomainErrorException ex)
                            {
                                if (ex.ErrorMessages.Any(s => (SystemErrorCode)s.DomainErrorCode == SystemErrorCode.Lot_CommitAlreadyHasModification))
                                {
                                    importErrors.Add(new OrganizationImportErrorDto
                                    {
                                        Text = $"{project.ProjectLotNumber}",
                                        ErrorType = OrganizationImportErrorType.ProjectNotActual
                                    });
                                    continue;
                                }
                                throw;
                            }

                            // As with the organization, the new project commit is joined to the
                            // group modification and saved before its Id is used for the import.
                            projectCommitModification.GroupModificationId = groupModificationId;
                            context.SaveChanges();
                            appImpService.ImportOrganizationProjects(project, projectCommitModification.Id, context, importErrors);

                            // ParentId holds the organization entry's Id only when organization
                            // changes were imported in this request; otherwise it is null.
                            var projectActionWorkflow = new ActionWorkflow()
                            {
                                OrganizationLotId = organization.Id,
                                ProjectLotId = projectCommitModification.LotId,
                                Note = $"ExcelImport: Извършен е импорт(промяна) на проект с номер {project.ProjectLotNumber} към организация с номер {orgApplication.OrganizationLotNumber}",
                                ParentId = actionWorkflowParentId
                            };
                            actionWorkflowService.Create(projectActionWorkflow);
                        }
                    }
                    else
                    {
                        // Only the name, alternative name and owning organization are set here.
                        // The other project data is written afterwards by
                        // ImportOrganizationProjects into the commit that Post returns.
                        var projectBasic = new ProjectBasic()
                        {
                            Name = project.ProjectBasic.Name,
                            NameAlt = project.ProjectBasic?.NameAlt,
                            OrganizationLotId = organization.Id
                        };

                        // Post receives the group modification Id directly, so the new project's
                        // commit is created inside the same group.
                        var projectNewCommitModification = projectLotService.Post(projectBasic, groupModificationId);

                        appImpService.ImportOrganizationProjects(project, projectNewCommitModification.Id, context, importErrors);

                        var projectActionWorkflow = new ActionWorkflow()
                        {
                            OrganizationLotId = organization.Id,
                            ProjectLotId = projectNewCommitModification.LotId,
                            Note = $"ExcelImport: Извършен е импорт(добавяне на нов) на проект с наименование {project.ProjectBasic.Name} към организация с номер {orgApplication.OrganizationLotNumber}",
                            ParentId = actionWorkflowParentId
                        };
                        actionWorkflowService.Create(projectActionWorkflow);

                    }
                }
            }

            // Status 200 is returned whether or not projects were skipped; an empty list means no
            // project was reported as skipped.
            return Request.CreateResponse(HttpStatusCode.OK, importErrors);
        }
    }
}
