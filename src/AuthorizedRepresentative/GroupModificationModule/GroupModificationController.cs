/*
 * Serves the api/GroupModification endpoints for group modifications, which are requested change
 * sets tied to a lot. The endpoints search them, read them, create them, and move them between the
 * Draft, Reviewing, Declared and Declined states, or finish them through the service. Most
 * endpoints load a record, check the "registerRnd#edit" permission against its lot id and lot
 * type, change it through RisDbContext or GroupModificationService, save, and write an
 * ActionWorkflow audit entry. User names, active flags and emails come from the separate
 * EmsDbContext. Search rows come from raw SQL run with Dapper on the main connection string.
 */
using AbInfrastructure.Register;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using SqlConnection = SqlClient.SqlConnection;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using LanriZa.ActionWorkflows.Models;
using LanriZa.ActionWorkflows.Services;
using LanriZa.AuthorizedRepresentative.GroupModificationModule.Models;
using LanriZa.Infrastructure.Configuration;
using LanriZa.Infrastructure.DomainValidation;
using LanriZa.Infrastructure.EmailSender.Services;
using LanriZa.Infrastructure.OAuth;
using LanriZa.Infrastructure.Permissions;
using LanriZa.Lots.OrganizationModule.Services;
using LanriZa.OrganizationModule;
using LanriZa.Portal.Models;
using Dapper;
using Newtonsoft.Json;

namespace LanriZa.AuthorizedRepresentative.GroupModificationModule
{
    [Authorize]
    [RoutePrefix("api/GroupModification")]
    public class GroupModificationController : ApiController
    {
        /// <summary>
        /// Database context for group modifications, their notes and organization commits; it also
        /// opens the transactions used by the write endpoints.
        /// </summary>
        private readonly RisDbContext context;
        /// <summary>
        /// User store, read for full names, the active flag and email addresses; it is never
        /// written here.
        /// </summary>
        private readonly EmsDbContext emsContext;
        private readonly GroupModificationService groupModificationService;
        private readonly LotUserService lotUserService;
        private readonly UserContext userContext;
        private readonly PermissionVerificator permissionVerificator;
        private readonly DomainValidator validator;
        private readonly CreateEmailService emailService;
        private readonly OrganizationLotRasService organizationLotRasService;
        /// <summary>
        /// Writes the audit entries that every endpoint creates, and opens and closes the workflow
        /// context used by the cancel-all and finish endpoints.
        /// </summary>
        private readonly ActionWorkflowService actionWorkflowService;

        public GroupModificationController(RisDbContext context, EmsDbContext emsContext, GroupModificationService groupModificationService,
            LotUserService lotUserService, UserContext userContext, PermissionVerificator permissionVerificator, DomainValidator validator, CreateEmailService emailService, OrganizationLotRasService organizationLotRasService, ActionWorkflowService actionWorkflowService)
        {
            this.context = context;
            this.emsContext = emsContext;
            this.groupModificationService = groupModificationService;
            this.lotUserService = lotUserService;
            this.userContext = userContext;
            this.permissionVerificator = permissionVerificator;
            this.validator = validator;
            this.emailService = emailService;
            this.organizationLotRasService = organizationLotRasService;
            this.actionWorkflowService = actionWorkflowService;
        }

        /// <summary>
        /// Returns the rows matching the filter, with creator and administrator names filled in,
        /// plus a Count read from a separate query.
        /// </summary>
        [Route("Filtered")]
        [HttpPost]
        public IHttpActionResult Get(GroupModificationFilter filter)
        {
            // Public users only see their own modifications, because any UserId sent by the client
            // is overwritten with the caller's id.
            if (userContext.IsPublicUser)
            {
                filter.UserId = userContext.UserId;
            }

            // Loads every EMS user into memory once. The list serves both the
            // inactive-representative filter and the name lookup below, so the SQL never has to
            // join across the two databases.
            var users = emsContext.Users.ToList();
            if (filter.HasOnlyInActiveAuthorizedRepresentatives)
            {
                // The ids of all inactive users are put on the filter, which is the only input the
                // query builders below receive.
                filter.InActiveAuthorizedRepresentativeUserIds = users.Where(s => s.IsActive == false).Select(s => s.Id).ToList();
            }

            using (var con = new SqlConnection(ConfigurationProvider.Configuration.MainDbConnectionString))
            {
                // GetFilterQuery builds the SQL text from the filter, and Dapper maps each result
                // row to a GroupModificationSearchDto.
                List<GroupModificationSearchDto> list = con.Query<GroupModificationSearchDto>(GroupModificationQueryProvider.GetFilterQuery(filter)).ToList();
                list.ForEach(e =>
                    {
                        // A UserId with no matching EMS user leaves UserCreatedName null. A row
                        // without AdministratedByUserId gets an empty string, while an
                        // administrator id that matches no user gets null.
                        e.UserCreatedName = users.FirstOrDefault(u => u.Id == e.UserId)?.Fullname;
                        e.AdministratedByUserName = e.AdministratedByUserId.HasValue ? users.FirstOrDefault(u => u.Id == e.AdministratedByUserId)?.Fullname : string.Empty;
                    }
                );
                // Count comes from its own query built from the same filter, not from list.Count.
                var rowsCount = con.ExecuteScalar<int>(GroupModificationQueryProvider.GetCountQuery(filter));

                // The audit note records that a search ran and how many rows the count query
                // reported.
                actionWorkflowService.Create(new ActionWorkflow()
                {
                    UserId = userContext.UserId,
                    Note = $"GroupModificationSearch: Извършено търсене на заявени промени. Намерени резултати: {rowsCount}."
                });

                return Ok(
                    new
                    {
                        List = list,
                        Count = rowsCount
                    }
                );
            }
        }

        /// <summary>
        /// Loads one modification, checks the caller's edit permission on its lot, and logs the
        /// access before returning it.
        /// </summary>
        [Route("{id:int}")]
        public GroupModificationDto Get(int id)
        {
            var model = groupModificationService.GetById(id);
            // The permission check has to follow the load, because the lot id and lot type come
            // from the record itself.
            permissionVerificator.Verify("registerRnd#edit", model.LotId, model.LotType.GetLotType());

            actionWorkflowService.Create(new ActionWorkflow()
            {
                UserId = userContext.UserId,
                Note = $"GroupModification: Извършен достъп до заявена промяна {model.Id}."
            });

            return model;
        }

        [HttpPost]
        [Route("addNewLot")]
        public IHttpActionResult AddNewLotToGroupModification(ChildModificationDto model)
        {
            // Scientist lots are checked against their parent organization lot, using ParentLotId
            // as an OrganizationLot. Every other lot type is checked against its own id and type.
            if (model.LotType == LotType.Scientist)
            {
                permissionVerificator.Verify("registerRnd#edit", model.ParentLotId, typeof(OrganizationLot));
            }
            else
            {
                permissionVerificator.Verify("registerRnd#edit", model.LotId, model.LotType.GetLotType());
            }

            using (var contextTransaction = context.BeginTransaction())
            {
                // The service returns the updated model, and its LotId, LotType and Id feed the
                // audit note below.
                model = groupModificationService.AddNewLotToGroupModification(model);
                // Changes are saved inside the transaction, and Commit runs only after SaveChanges
                // has succeeded.
                context.SaveChanges();
                contextTransaction.Commit();

                // The audit entry is written after the commit.
                actionWorkflowService.Create(new ActionWorkflow()
                {
                    UserId = userContext.UserId,
                    Note = $"GroupModification: Добавена е нова партида ({model.LotId}) от тип {model.LotType} към заявената промяна {model.Id}."
                });
            }

            return Ok(model);
        }

        /// <summary>
        /// Deletes a Draft modification together with its notes.
        /// </summary>
        [HttpDelete]
        [Route("{id:int}")]
        public void CancelGroupModification(int id)
        {
            var groupModification = groupModificationService.GetById(id);
            permissionVerificator.Verify("registerRnd#edit", groupModification.LotId, groupModification.LotType.GetLotType());

            // Any state other than Draft is rejected with a plain Exception.
            if (groupModification.State != GroupModificationState.Draft)
            {
                throw new Exception("Invalid group modification state");
            }

            // The service decides whether the contained changes allow deletion. If they do not,
            // the validator reports the ContainsUnfinishedChanges error code.
            if (groupModificationService.CanDeleteGroupModification(groupModification) == false)
            {
                validator.ThrowErrorMessage(SystemErrorCode.GroupModification_ContainsUnfinishedChanges);
            }

            // Notes are removed explicitly alongside the parent, so no note rows keep referencing
            // the deleted id.
            var notes = context.GroupModificationNotes.Where(e => e.GroupModificationId == id).ToList();
            context.GroupModificationNotes.RemoveRange(notes);
            // GetById returns a GroupModificationDto rather than a tracked entity, so the entity
            // is re-read by id before it is removed.
            context.GroupModifications.Remove(context.GroupModifications.Single(e=>e.Id==groupModification.Id));
            // One SaveChanges writes both the note removals and the parent removal, without an
            // explicit transaction.
            context.SaveChanges();
            actionWorkflowService.Create(new ActionWorkflow()
            {
                UserId = userContext.UserId,
                Note = $"GroupModification: Изтриване на заявена промяна {id}."
            });
        }

        /// <summary>
        /// Reverts every change held by a Draft modification, inside a transaction.
        /// </summary>
        [HttpGet]
        [Route("{id:int}/cancelAllChanges")]
        public void CancelAllChanges(int id)
        {
            var groupModification = groupModificationService.GetById(id);
            permissionVerificator.Verify("registerRnd#edit", groupModification.LotId, groupModification.LotType.GetLotType());
            if (groupModification.State != GroupModificationState.Draft)
            {
                throw new Exception("Invalid group modification state");
            }

            using (var contextTransaction = context.BeginTransaction())
            {
                try
                {
                    // The audit entry is created first so that its Id exists for CreateContext.
                    // The service's work then runs between CreateContext and CloseContext under
                    // that entry.
                    var actionWorkflow = new ActionWorkflow()
                    {
                        UserId = userContext.UserId,
                        Note = $"GroupModification: Отказване на всички модификации към заявена промяна {id}"
                    };
                    actionWorkflowService.Create(actionWorkflow);
                    actionWorkflowService.CreateContext(actionWorkflow.Id);
                    groupModificationService.CancellAllChanges(groupModification);
                    actionWorkflowService.CloseContext();
                    context.SaveChanges();
                    contextTransaction.Commit();
                }
                catch (Exception ex)
                {
                    // On any failure the transaction is rolled back and the exception is raised
                    // again to the caller.
                    contextTransaction.Rollback();
                    throw ex;
                }
            }
        }

        /// <summary>
        /// Moves the modification to Reviewing whatever its current state is, and records the
        /// caller as its administrator. Nothing is persisted until the SaveChanges that follows the
        /// permission check.
        /// </summary>
        [HttpGet]
        [Route("reviewModification/{id:int}")]
        public void ReviewModification(int id)
        {
            var groupModification = context.GroupModifications.Single(e => e.Id == id);

            groupModification.State = GroupModificationState.Reviewing;
            groupModification.AdministratedByUserId = userContext.UserId;
            permissionVerificator.Verify("registerRnd#edit", groupModification.LotId, groupModification.LotType.GetLotType());

            context.SaveChanges();
            actionWorkflowService.Create(new ActionWorkflow()
            {
                UserId = userContext.UserId,
                Note = $"GroupModification: Обработка на заявена промяна {id}."
            });
        }

        /// <summary>
        /// Marks the modification Declared and stamps InitialDate with the server's local time. It
        /// can also queue emails about new specialities.
        /// </summary>
        [HttpGet]
        [Route("declareModification/{id:int}")]
        public void DeclareModification(int id)
        {
            var groupModification = context.GroupModifications.Single(e => e.Id == id);

            groupModification.State = GroupModificationState.Declared;
            groupModification.InitialDate = DateTime.Now;
            permissionVerificator.Verify("registerRnd#edit", groupModification.LotId, groupModification.LotType.GetLotType());

            context.SaveChanges();
            // Loads the single organization commit of the lot that is in one of the five listed
            // states, eagerly including its speciality parts and their lookup entities. Single
            // throws when no commit or more than one commit matches.
            var organizationModification = context.OrganizationCommits
                .Include(e => e.OrganizationBasicPart.Entity)
                .Include(e => e.OrganizationSpecialityParts.Select(s => s.Entity.EducationalForm))
                .Include(e => e.OrganizationSpecialityParts.Select(s => s.Entity.EducationalQualification))
                .Include(e => e.OrganizationSpecialityParts.Select(s => s.Entity.NationalStatisticalInstitute))
                .Include(e => e.OrganizationSpecialityParts.Select(s => s.Entity.NsiRegion))
                .Include(e => e.OrganizationSpecialityParts.Select(s => s.Entity.ResearchArea))
                .Where(e => e.LotId == groupModification.LotId && (e.State == AbInfrastructure.Register.CommitState.Actual
                                                                   || e.State == AbInfrastructure.Register.CommitState.Modification
                                                                   || e.State == AbInfrastructure.Register.CommitState.Draft
                                                                   || e.State == AbInfrastructure.Register.CommitState.EraseModification
                                                                   || e.State == AbInfrastructure.Register.CommitState.RevertEraseModification))
                .Single();


            // Emails are sent only when EnableNsiEmailSend is on in the configuration.
            if (ConfigurationProvider.Configuration.EnableNsiEmailSend)
            {
                foreach (var specialityPart in organizationModification.OrganizationSpecialityParts)
                {
                    // One email is created for each speciality part that is Appointed, active and
                    // has no NationalStatisticalInstituteId. For example, three appointed active
                    // parts of which one already has an NSI id produce two emails, each carrying
                    // the organization's name.
                    if (specialityPart.State == AbInfrastructure.Register.PartState.Appointed)
                    {
                        if (specialityPart.Entity.NationalStatisticalInstituteId == null && specialityPart.Entity.IsActive)
                        {
                            emailService.CreateNewSpecialityEmail(specialityPart.Entity, organizationModification.OrganizationBasicPart.Entity.Name);
                        }
                    }
                }
            }

            actionWorkflowService.Create(new ActionWorkflow()
            {
                UserId = userContext.UserId,
                Note = $"GroupModification: Заявяване на заявена промяна {id}."
            });
        }

        /// <summary>
        /// Marks the modification Declined and records the caller as its administrator. It attaches
        /// the request's note, stamped server-side with the date and user, and emails the creator.
        /// </summary>
        [HttpPut]
        [Route("declineModification/{id:int}")]
        public void DeclineModification(int id, GroupModificationNote note)
        {
            var groupModification = context.GroupModifications.Single(e => e.Id == id);

            permissionVerificator.Verify("registerRnd#edit", groupModification.LotId, groupModification.LotType.GetLotType());

            groupModification.State = GroupModificationState.Declined;
            groupModification.AdministratedByUserId = userContext.UserId;
            note.DateAdded = DateTime.Now;
            note.UserId = userContext.UserId;
            groupModification.Notes.Add(note);
            context.SaveChanges();
            actionWorkflowService.Create(new ActionWorkflow()
            {
                UserId = userContext.UserId,
                Note = $"GroupModification: Прекъсване на обработката на заявена промяна {id}."
            });

            // The email goes only to the creating user, and only while that user is still active.
            // SingleOrDefault gives null when the user is missing or inactive, and then no email
            // is sent.
            var radAuthUser = emsContext.Users.SingleOrDefault(e => e.Id == groupModification.UserId && e.IsActive == true);
            if (radAuthUser != null)
            {
                emailService.CreateGroupModificationDeclineEmail(note.Note, groupModification.Number, radAuthUser.Email, id);
            }

        }

        /// <summary>
        /// Puts the modification back into Draft from any state.
        /// </summary>
        [HttpGet]
        [Route("returnToDraft/{id:int}")]
        public void ReturnToDraft(int id)
        {
            var groupModification = context.GroupModifications.Single(e => e.Id == id);

            permissionVerificator.Verify("registerRnd#edit", groupModification.LotId, groupModification.LotType.GetLotType());

            groupModification.State = GroupModificationState.Draft;

            // Only non-public callers are recorded as administrator, so a public user returning
            // their own request does not become its administrator.
            if (!userContext.IsPublicUser)
            {
                groupModification.AdministratedByUserId = userContext.UserId;
            }

            context.SaveChanges();
            actionWorkflowService.Create(new ActionWorkflow()
            {
                UserId = userContext.UserId,
                Note = $"GroupModification: Връщане в статус чернова на заявена промяна {id}."
            });
        }

        /// <summary>
        /// Finishes a modification that is in Reviewing and then updates the lot's RAS institution
        /// data, all inside one transaction.
        /// </summary>
        [HttpPost]
        [Route("finishModification")]
        public void FinishModification(GroupFinishModificationDto model)
        {
            var groupModification = context.GroupModifications.Single(e => e.Id == model.Id);

            permissionVerificator.Verify("registerRnd#edit", groupModification.LotId, groupModification.LotType.GetLotType());

            // Finishing from any state other than Reviewing is rejected with a plain Exception.
            if (groupModification.State != GroupModificationState.Reviewing)
            {
                throw new Exception("Invalid group modification state");
            }

            using (var contextTransaction = context.BeginTransaction())
            {
                var actionWorkflow = new ActionWorkflow()
                {
                    UserId = userContext.UserId,
                    Note = $"GroupModification: Вписване на заявена промяна {groupModification.Id}."
                };
                actionWorkflowService.Create(actionWorkflow);
                actionWorkflowService.CreateContext(actionWorkflow.Id);
                // The service receives this same context, so its changes are written by the
                // SaveChanges below and join this transaction.
                groupModificationService.FinishModification(model, context);
                actionWorkflowService.CloseContext();
                context.SaveChanges();
                // The RAS update runs after the finish has been saved but before Commit, on the
                // same context.
                organizationLotRasService.UpdateRasInstitution(groupModification.LotId, context);
                contextTransaction.Commit();
            }
        }

        /// <summary>
        /// Attaches a note to the modification named by the note's GroupModificationId, after a
        /// permission check on that modification's lot.
        /// </summary>
        [HttpPost]
        [Route("addNote")]
        public void AddNote(GroupModificationNote note)
        {
            var groupModification = context.GroupModifications.Single(e => e.Id == note.GroupModificationId);

            permissionVerificator.Verify("registerRnd#edit", groupModification.LotId, groupModification.LotType.GetLotType());

            // The date and author are set on the server, overriding any values the client sent.
            note.DateAdded = DateTime.Now;
            note.UserId = userContext.UserId;
            groupModification.Notes.Add(note);
            context.SaveChanges();

            actionWorkflowService.Create(new ActionWorkflow()
            {
                UserId = userContext.UserId,
                Note = $"GroupModification: Добавяне на бележка към заявена промяна {note.GroupModificationId}."
            });
        }

        /// <summary>
        /// Creates a new group modification for the given lot through the service, saves it and
        /// returns the stored entity.
        /// </summary>
        [Route("")]
        public GroupModification Post(LotDto model)
        {
            permissionVerificator.Verify("registerRnd#edit", model.LotId, model.Type.GetLotType());

            GroupModification groupModification = null;
            using (var contextTransaction = context.BeginTransaction())
            {
                groupModification = groupModificationService.Create(model);
                context.GroupModifications.Add(groupModification);
                // Saving before the audit entry gives groupModification its generated Id, which
                // the note then quotes.
                context.SaveChanges();

                actionWorkflowService.Create(new ActionWorkflow()
                {
                    UserId = userContext.UserId,
                    Note = $"GroupModification: Създаване на заявена промяна {groupModification.Id}."
                });

                // The commit happens only after both the insert and the audit entry have
                // succeeded.
                contextTransaction.Commit();
            }

            return groupModification;
        }
    }
}
