/*
 * Links electronic documents held in EMS to register lots. It reads document data from the EMS
 * HTTP API, creates a lot of the requested type with its basic part and entity, stores an
 * ApplicationCaseLink row and sends EMS the register entry id for the document. All methods share
 * two EF contexts: context holds register data, and emsContext holds EMS users, docs and
 * DocCaseLinks. Every HTTP call forwards the caller's bearer token from the incoming request.
 * Authorized representatives on an import are added to or erased from lots, and each change is
 * logged as an ApplicationCaseLinkUser row. Its LinkStatus marks the newest case link for a lot as
 * Actual and older ones as History, while DeleteLot, RemoveAuthorizedRepresentative and
 * SetActualCaseLinkUsers undo these steps.
 */
using AbInfrastructure.EntityData;
using AbInfrastructure.EntityData.Models;
using AbInfrastructure.Register;
using FinancedOrganizationLot = LanriZa.FinancedOrganizationModule.Models.FinancedOrganizationLot;
using LanriZa.ActionWorkflows.Services;
using LanriZa.AuthorizedRepresentative;
using LanriZa.Ems.Dtos;
using LanriZa.Ems.Enums;
using LanriZa.Ems.Models;
using LanriZa.Infrastructure.Configuration;
using LanriZa.Infrastructure.DomainValidation;
using LanriZa.Integrations.EmsIntegration;
using LanriZa.Lots.ScientistModule;
using LanriZa.OrganizationModule;
using LanriZa.Portal.Application;
using LanriZa.ScientistModule;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web;
using OrganizationLot = LanriZa.OrganizationModule.OrganizationLot;
using OrganizationLotUser = LanriZa.OrganizationModule.Models.OrganizationLotUser;
using User = LanriZa.Integrations.EmsIntegration.User;

namespace LanriZa.Ems
{
    public class EmsService
    {
        /// <summary>
        /// Receives SystemErrorCode values whenever EMS data, EMS responses or representative links
        /// fail the checks below.
        /// </summary>
        private readonly DomainValidator validator;
        /// <summary>
        /// Register database with lots, commits, parts, lot users, ApplicationCaseLinks and their
        /// user rows, and user addresses.
        /// </summary>
        private readonly RisDbContext context;
        /// <summary>
        /// EMS database, read directly for users, docs, doc types and DocCaseLinks, used alongside
        /// the EMS HTTP API calls.
        /// </summary>
        private readonly EmsDbContext emsContext;
        /// <summary>
        /// Used only by DeleteLot, to clear workflows keyed by a lot id before the lot is deleted.
        /// </summary>
        private readonly ActionWorkflowService actionWorkflowService;
        /// <summary>
        /// Used only to import representatives of scientist lots, as one batch per
        /// AddAuthorizedRepresentative call.
        /// </summary>
        private readonly RasApplicationProxyService rasApplicationProxyService;
        /// <summary>
        /// Resolves scientist lots by lot id or lot number; scientist lots are looked up through it
        /// instead of the register context.
        /// </summary>
        private readonly RasScientistCommitNomenclatureService rasScientistCommitNomenclatureService;

        public EmsService(DomainValidator validator, RisDbContext context, EmsDbContext emsContext, ActionWorkflowService actionWorkflowService,
                           RasApplicationProxyService rasApplicationProxyService, RasScientistCommitNomenclatureService rasScientistCommitNomenclatureService)
        {
            this.validator = validator;
            this.context = context;
            this.emsContext = emsContext;
            this.actionWorkflowService = actionWorkflowService;
            this.rasApplicationProxyService = rasApplicationProxyService;
            this.rasScientistCommitNomenclatureService = rasScientistCommitNomenclatureService;
        }

        /// <summary>
        /// Single throws InvalidOperationException when no EMS user or more than one matches, so
        /// callers must pass an id that exists in emsContext.
        /// </summary>
        public User GetUser(int id)
        {
            return emsContext.Users.Single(e => e.Id == id);
        }

        /// <summary>
        /// Takes two queries, one for the doc and one for its type by DocTypeId; a missing row in
        /// either makes Single throw.
        /// </summary>
        public DocType GetDocType(int docId)
        {
            var doc = emsContext.Docs.Single(t => t.Id == docId);
            return emsContext.DocTypes.Single(t => t.Id == doc.DocTypeId);
        }

        /// <summary>
        /// Fetches the document's structured data from EMS and deserializes it into
        /// InitialImportLot, the type CreateApplicationDetails consumes.
        /// </summary>
        public EmsApplication GetApplicationFromEms(int docId, HttpRequestMessage request)
        {
            // Read before the HttpClient is built, so a request without an Authorization header
            // fails before any HTTP call is made.
            var bearerToken = GetBearerToken(request);
            using (var http = new HttpClient())
            {
                http.BaseAddress = new Uri(ConfigurationProvider.Configuration.Urls["ems"]);
                http.DefaultRequestHeaders.Accept.Clear();
                http.DefaultRequestHeaders.Add("Authorization", bearerToken);
                // Blocks on .Result, so the calling thread waits for the EMS response; the doc id
                // is appended to the configured EMS URL.
                var response = http.GetAsync(ConfigurationProvider.Configuration.Urls["ems"] + "/api/ElectronicDocument/byDocId/" + docId.ToString()).Result;
                var emsApplication = new EmsApplication();
                // A non-success status is not reported: the caller gets an EmsApplication whose
                // StructuredData was never set.
                if (response.IsSuccessStatusCode)
                {
                    var result = response.Content.ReadAsStringAsync();
                    result.Wait();
                    try
                    {
                        // Any deserialization failure is passed to the validator as
                        // EmsApplication_CannotDeserializeStructuredData instead of surfacing the
                        // Json.NET exception.
                        emsApplication.StructuredData = JsonConvert.DeserializeObject<InitialImportLot>(result.Result);
                    }
                    catch (Exception)
                    {
                        validator.ThrowErrorMessage(SystemErrorCode.EmsApplication_CannotDeserializeStructuredData);
                    }
                }
                return emsApplication;
            }
        }

        /// <summary>
        /// Fetches the EMS document record by id through /api/docs, forwarding the caller's token
        /// in the same way as GetApplicationFromEms.
        /// </summary>
        public DocDO GetDocFromEms(int docId, HttpRequestMessage request)
        {
            using (var http = new HttpClient())
            {
                var bearerToken = GetBearerToken(request);
                http.BaseAddress = new Uri(ConfigurationProvider.Configuration.Urls["ems"]);
                http.DefaultRequestHeaders.Accept.Clear();
                http.DefaultRequestHeaders.Add("Authorization", bearerToken);
                var response = http.GetAsync(ConfigurationProvider.Configuration.Urls["ems"] + "/api/docs/" + docId.ToString()).Result;
                // Returned unchanged when EMS answers with a non-success status, so callers
                // receive an empty DocDO rather than an error.
                var emsApplication = new DocDO();
                if (response.IsSuccessStatusCode)
                {
                    var result = response.Content.ReadAsStringAsync();
                    result.Wait();
                    // Unlike GetApplicationFromEms, a malformed body is not caught here, so the
                    // Json.NET exception reaches the caller.
                    emsApplication = JsonConvert.DeserializeObject<DocDO>(result.Result);
                }
                return emsApplication;
            }
        }

        /// <summary>
        /// Removes a lot created from an EMS document in this order: the DocCaseLink row in EMS,
        /// the lot's action workflows, then the lot itself. Nothing is removed when no commit has
        /// the link's CommitId, as with links created for a null lot type.
        /// </summary>
        public void DeleteLot<TLot, TCommit>(ApplicationCaseLink applicationCaseLink, HttpRequestMessage request = null)
            where TLot : Lot, new()
            where TCommit : Commit, IEntityIncludes<TCommit>, new()
        {
            // The commit is the only path to the lot id, because ApplicationCaseLink stores
            // CommitId rather than LotId.
            var commit = context.Set<TCommit>().SingleOrDefault(t => t.Id == applicationCaseLink.CommitId);

            var lotService = new LotService<TLot, TCommit>(context);

            if (commit != null)
            {
                // The EMS link is matched by the register entry id and by the link's DocId, stored
                // either as case id or, when the case is a root document, as doc id.
                var docCaseLink = emsContext.DocCaseLinks.SingleOrDefault(e => (e.CaseId == applicationCaseLink.DocId || e.DocId == applicationCaseLink.DocId) && e.RegisterEntryId == applicationCaseLink.Id);
                if (docCaseLink != null)
                {
                    // Saved in emsContext on its own, before the register changes, so a later
                    // failure while deleting the lot leaves the EMS link already removed.
                    emsContext.DocCaseLinks.Remove(docCaseLink);
                    emsContext.SaveChanges();
                }
                // Workflows keyed by the lot id are cleared before the lot itself is deleted.
                actionWorkflowService.DeleteByLotId<TLot>(commit.LotId);

                lotService.Delete(commit.LotId);
                context.SaveChanges();
            }
        }

        /// <summary>
        /// Creates a lot, its first commit, a basic part and a basic entity in one transaction and
        /// returns the commit. The entity is filled from the import's legal entity or person data.
        /// </summary>
        public TCommit CreateLot<TLot, TCommit, TBasic, TPart>(int userId, InitialImportLot initialImport)
            where TLot : Lot, new()
            where TCommit : Commit, IEntityIncludes<TCommit>, new()
            where TBasic : Entity, new()
            where TPart : SinglePart<TBasic>, new()
        {
            TCommit commit;
            // The block commits only when every step succeeds; if AddModelProperties or
            // SaveChanges throws, the transaction is disposed without reaching Commit.
            using (var transaction = context.BeginTransaction())
            {
                // create lot
                var lotService = new LotService<TLot, TCommit>(context);
                commit = lotService.Create(userId);
                // The part and the entity reuse commit.Id as their keys: for a commit with Id 57,
                // the part gets Id 57 and EntityId 57, and the entity gets Id 57.
                var basicPart = new TPart { Id = commit.Id, EntityId = commit.Id, State = PartState.Created };
                
                var entity = new TBasic { Id = commit.Id };
                // Reflection is needed because the TBasic constraint exposes no IsActive member;
                // entity types that lack the property are left as they are.
                if (entity.GetType().GetProperty("IsActive") != null)
                {
                    entity.GetType().GetProperty("IsActive", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance).SetValue(entity, true, null);
                }
                // Copies the import's name and identity fields onto the entity before it is added,
                // so they are stored by the same SaveChanges.
                AddModelProperties(entity, initialImport);

                context.Set<TPart>().Add(basicPart);
                context.Set<TBasic>().Add(entity);
                context.SaveChanges();

                // Commit only follows a successful SaveChanges; the returned commit already has
                // its Id and LotId assigned.
                transaction.Commit();
            }

            return commit;
        }

        /// <summary>
        /// Creates the lot for the given type from an EMS import, links it to the document both
        /// locally and in EMS, and attaches the representatives. It returns the case link with its
        /// users loaded, plus lot details for typed imports.
        /// </summary>
        public ApplicationDetailsDto CreateApplicationDetails(InitialImportLot initialImport, int userId, LotTypeEnum? lotType, HttpRequestMessage request)
        {
            // Each typed case runs the same steps and differs only in the lot, commit, basic and
            // part types and in the commits set queried for user details.
            switch (lotType)
            {
                case LotTypeEnum.Scientist:
                {
                    var commit = CreateLot<ScientistLot,
                        ScientistCommit,
                        ScientistBasic,
                        ScientistModule.Models.ScientistBasicPart>(userId, initialImport);

                    // The (int) cast requires the import to carry a DocId; a null value throws
                    // InvalidOperationException. The case link is saved here so its generated Id
                    // can be sent to EMS.
                    var applicationCaseLink = InsertApplicationCaseLink((int)initialImport.DocId, commit.Id, LotTypeEnum.Scientist, userId);

                    // EMS receives the new register entry id for the document; a false result goes
                    // to the validator as System_Ems_UpdateDocCaseLinkNotSuccessful, after the lot
                    // and case link are already committed.
                    if (!UpdateLinkToEms((int)initialImport.DocId, applicationCaseLink.Id, request, false))
                    {
                        validator.ThrowErrorMessage(SystemErrorCode.System_Ems_UpdateDocCaseLinkNotSuccessful);
                    }

                    // The back-reference from commit to case link can only be written now, once
                    // InsertApplicationCaseLink has produced the id.
                    commit.ApplicationCaseLinkId = applicationCaseLink.Id;
                    context.SaveChanges();

                    // Representatives are processed after the lot exists, so CreateLotUser
                    // attaches non-scientist ones to commit.LotId directly instead of looking the
                    // lot up by number.
                    AddAuthorizedRepresentative(initialImport.AuthorizedRepresentatives, commit.LotId, applicationCaseLink.Id, request);
                    applicationCaseLink.User = GetUser(applicationCaseLink.UserId);

                    // Reloads the case link user rows just saved; since they are filtered on this
                    // lot id, the LotInformation query below returns the same commit for each row.
                    var users = context.ApplicationCaseLinkUsers.Where(t => t.LotId == commit.LotId).ToList();
                    foreach (var item in users)
                    {
                        item.User = GetUser(item.UserId);
                        // First throws InvalidOperationException if the lot has no scientist
                        // commit.
                        item.LotInformation = context.ScientistCommits
                            .Include(t => t.ScientistBasicPart.Entity)
                            .Include(c => c.Lot)
                            .Where(a => a.LotId == item.LotId)
                            .Select(s => new LotInformation
                            {
                                CommitId = s.Id,
                                BasicPartName = s.ScientistBasicPart.Entity.Name,
                                CommitState = s.State,
                                LotNumber = s.Lot.Number
                            }).First();
                    }

                    // Built from the in-memory commit rather than a query, so LotNumber stays
                    // unset in the top-level result while each user row's LotInformation carries
                    // it.
                    var lotInformation = new LotInformation
                    {
                        BasicPartName = commit.ScientistBasicPart.Entity.Name,
                        CommitId = commit.Id,
                        CommitState = commit.State
                    };

                    applicationCaseLink.ApplicationCaseLinkUsers = users;

                    return new ApplicationDetailsDto
                    {
                        LotInformation = lotInformation,
                        ApplicationCaseLink = applicationCaseLink
                    };
                }
                // Same steps as the scientist case, using the organization types and
                // OrganizationCommits for user details.
                case LotTypeEnum.Organization:
                {
                    var commit = CreateLot<OrganizationLot,
                            OrganizationCommit,
                            OrganizationBasic,
                            OrganizationModule.Models.OrganizationBasicPart>(userId, initialImport);

                    var applicationCaseLink = InsertApplicationCaseLink((int)initialImport.DocId, commit.Id, LotTypeEnum.Organization, userId);

                    if (!UpdateLinkToEms((int)initialImport.DocId, applicationCaseLink.Id, request, false))
                    {
                        validator.ThrowErrorMessage(SystemErrorCode.System_Ems_UpdateDocCaseLinkNotSuccessful);
                    }

                    commit.ApplicationCaseLinkId = applicationCaseLink.Id;
                    context.SaveChanges();

                    AddAuthorizedRepresentative(initialImport.AuthorizedRepresentatives, commit.LotId, applicationCaseLink.Id, request);
                    applicationCaseLink.User = GetUser(applicationCaseLink.UserId);

                    var users = context.ApplicationCaseLinkUsers.Where(t => t.LotId == commit.LotId).ToList();
                    foreach (var item in users)
                    {
                        item.User = GetUser(item.UserId);
                        item.LotInformation = context.OrganizationCommits
                            .Include(t => t.OrganizationBasicPart.Entity)
                            .Include(c => c.Lot)
                            .Where(a => a.LotId == item.LotId)
                            .Select(s => new LotInformation
                            {
                                CommitId = s.Id,
                                BasicPartName = s.OrganizationBasicPart.Entity.Name,
                                CommitState = s.State,
                                LotNumber = s.Lot.Number
                            }).First();
                    }

                    var lotInformation = new LotInformation
                    {
                        BasicPartName = commit.OrganizationBasicPart.Entity.Name,
                        CommitId = commit.Id,
                        CommitState = commit.State
                    };

                    applicationCaseLink.ApplicationCaseLinkUsers = users;

                    return new ApplicationDetailsDto
                    {
                        LotInformation = lotInformation,
                        ApplicationCaseLink = applicationCaseLink
                    };
                }
                // Same steps as the scientist case, using the financed organization types and
                // FinancedOrganizationCommits.
                case LotTypeEnum.FinancedOrganization:
                {
                    var commit = CreateLot<FinancedOrganizationLot,
                        FinancedOrganizationModule.Models.FinancedOrganizationCommit,
                        FinancedOrganizationModule.Models.Parts.FinancedOrganizationBasic,
                        FinancedOrganizationModule.Models.Parts.FinancedOrganizationBasicPart>(userId, initialImport);

                    var applicationCaseLink = InsertApplicationCaseLink((int)initialImport.DocId, commit.Id, LotTypeEnum.FinancedOrganization, userId);

                    if (!UpdateLinkToEms((int)initialImport.DocId, applicationCaseLink.Id, request, false))
                    {
                        validator.ThrowErrorMessage(SystemErrorCode.System_Ems_UpdateDocCaseLinkNotSuccessful);
                    }

                    commit.ApplicationCaseLinkId = applicationCaseLink.Id;
                    context.SaveChanges();

                    AddAuthorizedRepresentative(initialImport.AuthorizedRepresentatives, commit.LotId, applicationCaseLink.Id, request);
                    applicationCaseLink.User = GetUser(applicationCaseLink.UserId);

                    var users = context.ApplicationCaseLinkUsers.Where(t => t.LotId == commit.LotId).ToList();
                    foreach (var item in users)
                    {
                        item.User = GetUser(item.UserId);
                        item.LotInformation = context.FinancedOrganizationCommits
                            .Include(t => t.FinancedOrganizationBasicPart.Entity)
                            .Include(c => c.Lot)
                            .Where(a => a.LotId == item.LotId)
                            .Select(s => new LotInformation
                            {
                                CommitId = s.Id,
                                BasicPartName = s.FinancedOrganizationBasicPart.Entity.Name,
                                CommitState = s.State,
                                LotNumber = s.Lot.Number
                            }).First();
                    }

                    var lotInformation = new LotInformation
                    {
                        BasicPartName = commit.FinancedOrganizationBasicPart.Entity.Name,
                        CommitId = commit.Id,
                        CommitState = commit.State
                    };

                    applicationCaseLink.ApplicationCaseLinkUsers = users;

                    return new ApplicationDetailsDto
                    {
                        LotInformation = lotInformation,
                        ApplicationCaseLink = applicationCaseLink
                    };
                }
                // Same steps as the scientist case, using the financing organization types and
                // FinancingOrganizationCommits.
                case LotTypeEnum.FinancingOrganization:
                {
                    var commit = CreateLot<FinancingOrganizationModule.Models.FinancingOrganizationLot,
                        FinancingOrganizationModule.Models.FinancingOrganizationCommit,
                        FinancingOrganizationModule.Models.Parts.FinancingOrganizationBasic,
                        FinancingOrganizationModule.Models.Parts.FinancingOrganizationBasicPart>(userId, initialImport);

                    var applicationCaseLink = InsertApplicationCaseLink((int)initialImport.DocId, commit.Id, LotTypeEnum.FinancingOrganization, userId);

                    if (!UpdateLinkToEms((int)initialImport.DocId, applicationCaseLink.Id, request, false))
                    {
                        validator.ThrowErrorMessage(SystemErrorCode.System_Ems_UpdateDocCaseLinkNotSuccessful);
                    }

                    commit.ApplicationCaseLinkId = applicationCaseLink.Id;
                    context.SaveChanges();

                    AddAuthorizedRepresentative(initialImport.AuthorizedRepresentatives, commit.LotId, applicationCaseLink.Id, request);
                    applicationCaseLink.User = GetUser(applicationCaseLink.UserId);

                    var users = context.ApplicationCaseLinkUsers.Where(t => t.LotId == commit.LotId).ToList();
                    foreach (var item in users)
                    {
                        item.User = GetUser(item.UserId);
                        item.LotInformation = context.FinancingOrganizationCommits
                            .Include(t => t.FinancingOrganizationBasicPart.Entity)
                            .Include(c => c.Lot)
                            .Where(a => a.LotId == item.LotId)
                            .Select(s => new LotInformation
                            {
                                CommitId = s.Id,
                                BasicPartName = s.FinancingOrganizationBasicPart.Entity.Name,
                                CommitState = s.State,
                                LotNumber = s.Lot.Number
                            }).First();
                    }

                    var lotInformation = new LotInformation
                    {
                        BasicPartName = commit.FinancingOrganizationBasicPart.Entity.Name,
                        CommitId = commit.Id,
                        CommitState = commit.State
                    };

                    applicationCaseLink.ApplicationCaseLinkUsers = users;

                    return new ApplicationDetailsDto
                    {
                        LotInformation = lotInformation,
                        ApplicationCaseLink = applicationCaseLink
                    };
                }
                // Same steps as the scientist case, using the complex types and ComplexCommits.
                case LotTypeEnum.Complex:
                {
                    var commit = CreateLot<ComplexModule.Models.ComplexLot,
                        ComplexModule.Models.ComplexCommit,
                        ComplexModule.Models.ComplexBasic,
                        ComplexModule.Models.ComplexBasicPart>(userId, initialImport);

                    var applicationCaseLink = InsertApplicationCaseLink((int)initialImport.DocId, commit.Id, LotTypeEnum.Complex, userId);

                    if (!UpdateLinkToEms((int)initialImport.DocId, applicationCaseLink.Id, request, false))
                    {
                        validator.ThrowErrorMessage(SystemErrorCode.System_Ems_UpdateDocCaseLinkNotSuccessful);
                    }

                    commit.ApplicationCaseLinkId = applicationCaseLink.Id;
                    context.SaveChanges();

                    AddAuthorizedRepresentative(initialImport.AuthorizedRepresentatives, commit.LotId, applicationCaseLink.Id, request);
                    applicationCaseLink.User = GetUser(applicationCaseLink.UserId);

                    var users = context.ApplicationCaseLinkUsers.Where(t => t.LotId == commit.LotId).ToList();
                    foreach (var item in users)
                    {
                        item.User = GetUser(item.UserId);
                        item.LotInformation = context.ComplexCommits
                            .Include(t => t.ComplexBasicPart.Entity)
                            .Include(c => c.Lot)
                            .Where(a => a.LotId == item.LotId)
                            .Select(s => new LotInformation
                            {
                                CommitId = s.Id,
                                BasicPartName = s.ComplexBasicPart.Entity.Name,
                                CommitState = s.State,
                                LotNumber = s.Lot.Number
                            }).First();
                    }

                    var lotInformation = new LotInformation
                    {
                        BasicPartName = commit.ComplexBasicPart.Entity.Name,
                        CommitId = commit.Id,
                        CommitState = commit.State
                    };

                    applicationCaseLink.ApplicationCaseLinkUsers = users;

                    return new ApplicationDetailsDto
                    {
                        LotInformation = lotInformation,
                        ApplicationCaseLink = applicationCaseLink
                    };
                }
                // Reached for a null lot type and for any LotTypeEnum value not handled above;
                // only null produces a result.
                default:
                    if (lotType == null)
                    {
                        // With no lot type no lot is created: the case link stores null CommitId
                        // and LotType, and representatives get a null lot id, so CreateLotUser
                        // finds non-scientist lots by LotNumber.
                        var applicationCaseLink = InsertApplicationCaseLink((int)initialImport.DocId, null, null, userId);
                        // Here representatives are added before EMS is updated, the reverse of the
                        // typed cases, so an EMS failure is reported after the lot user rows are
                        // already saved.
                        AddAuthorizedRepresentative(initialImport.AuthorizedRepresentatives, null, applicationCaseLink.Id, request);
                        if (!UpdateLinkToEms((int)initialImport.DocId, applicationCaseLink.Id, request, false))
                        {
                            validator.ThrowErrorMessage(SystemErrorCode.System_Ems_UpdateDocCaseLinkNotSuccessful);
                        }
                        applicationCaseLink.User = GetUser(applicationCaseLink.UserId);
                        // Rows are selected by case link rather than by lot, because each
                        // representative may point at a different existing lot; PopulateUsers
                        // resolves each row by its own LotType.
                        var applicationCaseLinkUsers = context.ApplicationCaseLinkUsers.Where(t => t.ApplicationCaseLinkId == applicationCaseLink.Id).ToList();
                        foreach (var t in applicationCaseLinkUsers)
                        {
                            PopulateUsers(t);
                        }

                        applicationCaseLink.ApplicationCaseLinkUsers = applicationCaseLinkUsers;
                        return new ApplicationDetailsDto
                        {
                            ApplicationCaseLink = applicationCaseLink,
                        };
                    }
                    break;
            }

            // Any other lot type value returns null, and nothing is written.
            return null;
        }

        /// <summary>
        /// Fills the User and LotInformation of one case link user row according to its LotType. A
        /// row whose type is not listed keeps both properties unset.
        /// </summary>
        public void PopulateUsers(ApplicationCaseLinkUser applicationCaseLinkUser)
        {
            switch (applicationCaseLinkUser.LotType)
            {
                case LotTypeEnum.Scientist:
                {
                    applicationCaseLinkUser.User = GetUser(applicationCaseLinkUser.UserId);
                        
                    // Scientist lots come from the RAS nomenclature service; a null result leaves
                    // LotInformation unset instead of throwing.
                    var scientist = rasScientistCommitNomenclatureService.GetSingleScientistFromRas(applicationCaseLinkUser.LotId);
                    if (scientist != null)
                    {
                        applicationCaseLinkUser.LotInformation = new LotInformation
                        {
                            CommitId = scientist.Id,
                            BasicPartName = scientist.Name,
                            LotNumber = scientist.Number
                        };
                    }

                    break;
                }
                case LotTypeEnum.Organization:
                    applicationCaseLinkUser.User = GetUser(applicationCaseLinkUser.UserId);
                    // CommitState is not filled in here, unlike the LotInformation built in
                    // CreateApplicationDetails; First throws if the lot has no organization
                    // commit.
                    applicationCaseLinkUser.LotInformation = context.OrganizationCommits.Include(t => t.OrganizationBasicPart.Entity).Include(c => c.Lot).Where(a => a.LotId == applicationCaseLinkUser.LotId).Select(s => new LotInformation
                    {
                        CommitId = s.Id,
                        BasicPartName = s.OrganizationBasicPart.Entity.Name,
                        LotNumber = s.Lot.Number
                    }).First();
                    break;
                case LotTypeEnum.FinancingOrganization:
                    applicationCaseLinkUser.User = GetUser(applicationCaseLinkUser.UserId);
                    // Same lookup as the organization case against FinancingOrganizationCommits,
                    // also without CommitState.
                    applicationCaseLinkUser.LotInformation = context.FinancingOrganizationCommits.Include(t => t.FinancingOrganizationBasicPart.Entity).Include(c => c.Lot).Where(a => a.LotId == applicationCaseLinkUser.LotId).Select(s => new LotInformation
                    {
                        CommitId = s.Id,
                        BasicPartName = s.FinancingOrganizationBasicPart.Entity.Name,
                        LotNumber = s.Lot.Number
                    }).First();
                    break;
                case LotTypeEnum.FinancedOrganization:
                    applicationCaseLinkUser.User = GetUser(applicationCaseLinkUser.UserId);
                    // Same lookup against FinancedOrganizationCommits; First throws if the lot has
                    // no commit.
                    applicationCaseLinkUser.LotInformation = context.FinancedOrganizationCommits.Include(t => t.FinancedOrganizationBasicPart.Entity).Include(c => c.Lot).Where(a => a.LotId == applicationCaseLinkUser.LotId).Select(s => new LotInformation
                    {
                        CommitId = s.Id,
                        BasicPartName = s.FinancedOrganizationBasicPart.Entity.Name,
                        LotNumber = s.Lot.Number
                    }).First();
                    break;
                case LotTypeEnum.Complex:
                    applicationCaseLinkUser.User = GetUser(applicationCaseLinkUser.UserId);
                    // Same lookup against ComplexCommits; First throws if the lot has no commit.
                    applicationCaseLinkUser.LotInformation = context.ComplexCommits.Include(t => t.ComplexBasicPart.Entity).Include(c => c.Lot).Where(a => a.LotId == applicationCaseLinkUser.LotId).Select(s => new LotInformation
                    {
                        CommitId = s.Id,
                        BasicPartName = s.ComplexBasicPart.Entity.Name,
                        LotNumber = s.Lot.Number
                    }).First();
                    break;
            }
        }

        /// <summary>
        /// Applies each representative's Added or Erased state to lot membership and, when
        /// appCaseLinkId is given, logs it under that case link. For Added, the EMS user is created
        /// through the API when no user with that email exists.
        /// </summary>
        public void AddAuthorizedRepresentative(ICollection<Models.AuthorizedRepresentative> authorizedRepresentatives, int? lotId, int? appCaseLinkId, HttpRequestMessage request)
        {
            // import users by ras application
            var rasAuthorizedRepresentatives = authorizedRepresentatives.Where(s => s.LotType == LotTypeEnum.Scientist)
                .ToList();

            // Scientist representatives are handed to the RAS proxy as one batch, whatever their
            // State; the loop below then handles every representative, these included.
            rasApplicationProxyService.ImportAuthorizedRepresentatives(rasAuthorizedRepresentatives, request);

            // Added creates the EMS user if needed plus a lot user, and Erased removes the lot
            // user; representatives in any other state are skipped.
            foreach (var authorizedRepresentative in authorizedRepresentatives)
            {
                if (authorizedRepresentative.State == AuthorizedRepresentativeStateEnum.Added)
                {
                    // Users are matched by email; SingleOrDefault throws if two EMS users share
                    // the address.
                    var findUser = emsContext.Users.SingleOrDefault(t => t.Email == authorizedRepresentative.Email);
                    if (findUser == null)
                    {
                        using (var http = new HttpClient())
                        {
                            var bearerToken = GetBearerToken(request);
                            http.BaseAddress = new Uri(ConfigurationProvider.Configuration.Urls["ems"]);
                            http.DefaultRequestHeaders.Accept.Clear();
                            http.DefaultRequestHeaders.Add("Authorization", bearerToken);

                            // The email doubles as the username, and the account is created active
                            // but locked, with the user type "rndUser".
                            var user = new User
                            {
                                Email = authorizedRepresentative.Email,
                                Username = authorizedRepresentative.Email,
                                Fullname = authorizedRepresentative.FullName,
                                UserType = "rndUser",
                                IsActive = true,
                                IsLocked = true
                            };

                            // If the POST fails, no address is stored, and the lookup below still
                            // requires an EMS user with this email.
                            var response = http.PostAsJsonAsync(ConfigurationProvider.Configuration.Urls["ems"] + "/api/users", user).Result;
                            if (response.IsSuccessStatusCode)
                            {
                                var userCreatedFromEms = JsonConvert.DeserializeObject<User>(response.Content.ReadAsStringAsync().Result);
                                // The phone is kept in the register context under the id EMS
                                // returned, since the user payload sent above has no phone field.
                                var userAddress = new UserAddress.UserAddress { UserId = userCreatedFromEms.Id, Phone = authorizedRepresentative.Phone };
                                context.UserAddresses.Add(userAddress);
                                context.SaveChanges();
                            }
                        }
                    }

                    // Read again after the optional POST so that new and existing users both yield
                    // a local id; Single throws if none or several match.
                    var contextUser = emsContext.Users.Single(t => t.Email == authorizedRepresentative.Email);
                    switch (authorizedRepresentative.LotType)
                    {
                        case LotTypeEnum.Organization:
                            CreateLotUser<OrganizationLotUser, OrganizationLot>(authorizedRepresentative, contextUser.Id, lotId, appCaseLinkId);
                            break;
                        case LotTypeEnum.FinancedOrganization:
                            CreateLotUser<Lots.FinancedOrganizationModule.Models.FinancedOrganizationLotUser, FinancedOrganizationLot>(authorizedRepresentative, contextUser.Id, lotId, appCaseLinkId);
                            break;
                        case LotTypeEnum.FinancingOrganization:
                            CreateLotUser<Lots.FinancingOrganizationModule.Models.FinancingOrganizationLotUser, FinancingOrganizationModule.Models.FinancingOrganizationLot>(authorizedRepresentative, contextUser.Id, lotId, appCaseLinkId);
                            break;
                        case LotTypeEnum.Complex:
                            CreateLotUser<Lots.ComplexModule.Models.ComplexLotUser, ComplexModule.Models.ComplexLot>(authorizedRepresentative, contextUser.Id, lotId, appCaseLinkId);
                            break;
                        case LotTypeEnum.Scientist:
                            // For scientists the representative's LotNumber is passed in the lotId
                            // slot, but CreateLotUser replaces it with the lot id from the RAS
                            // service.
                            CreateLotUser<Lots.ScientistModule.Models.ScientistLotUser, ScientistModule.ScientistLot>(authorizedRepresentative, contextUser.Id, authorizedRepresentative.LotNumber, appCaseLinkId);
                            break;
                    }

                }
                else if (authorizedRepresentative.State == AuthorizedRepresentativeStateEnum.Erased)
                {
                    // Erasing requires an existing EMS user with this email; otherwise the
                    // validator receives System_Ems_CannotFindAuthorizedRepresentative.
                    var userCreatedFromEms = emsContext.Users.SingleOrDefault(t => t.Email == authorizedRepresentative.Email);
                    if (userCreatedFromEms == null)
                    {
                        validator.ThrowErrorMessage(SystemErrorCode.System_Ems_CannotFindAuthorizedRepresentative);
                    }
                    // Unlike the Added path, the erase path takes the lot from the
                    // representative's LotNumber and never from lotId.
                    switch (authorizedRepresentative.LotType)
                    {
                        case LotTypeEnum.Organization:
                            RemoveLotUser<OrganizationLotUser, OrganizationLot>(authorizedRepresentative, userCreatedFromEms.Id, appCaseLinkId);
                            break;
                        case LotTypeEnum.FinancedOrganization:
                            RemoveLotUser<Lots.FinancedOrganizationModule.Models.FinancedOrganizationLotUser, FinancedOrganizationLot>(authorizedRepresentative, userCreatedFromEms.Id, appCaseLinkId);
                            break;
                        case LotTypeEnum.FinancingOrganization:
                            RemoveLotUser<Lots.FinancingOrganizationModule.Models.FinancingOrganizationLotUser, FinancingOrganizationModule.Models.FinancingOrganizationLot>(authorizedRepresentative, userCreatedFromEms.Id, appCaseLinkId);
                            break;
                        case LotTypeEnum.Complex:
                            RemoveLotUser<Lots.ComplexModule.Models.ComplexLotUser, ComplexModule.Models.ComplexLot>(authorizedRepresentative, userCreatedFromEms.Id, appCaseLinkId);
                            break;
                        case LotTypeEnum.Scientist:
                            RemoveLotUser<Lots.ScientistModule.Models.ScientistLotUser, ScientistModule.ScientistLot>(authorizedRepresentative, userCreatedFromEms.Id, appCaseLinkId);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Sets fields by property name through reflection. TBasic must declare every property
        /// named in a block that runs: a missing one makes GetProperty return null, so SetValue
        /// throws NullReferenceException. When both blocks run, the person block runs second and
        /// its Name, NameAlt and Uic overwrite the legal entity values.
        /// </summary>
        private void AddModelProperties<TBasic>(TBasic model, InitialImportLot initialImport)
        {
            if (initialImport.LegalEntityBasic != null)
            {
                model.GetType().GetProperty("Name", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance).SetValue(model, initialImport.LegalEntityBasic.Name, null);
                model.GetType().GetProperty("NameAlt", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance).SetValue(model, initialImport.LegalEntityBasic.NameAlt, null);
                model.GetType().GetProperty("ShortName", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance).SetValue(model, initialImport.LegalEntityBasic.ShortName, null);
                model.GetType().GetProperty("ShortNameAlt", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance).SetValue(model, initialImport.LegalEntityBasic.ShortNameAlt, null);
                model.GetType().GetProperty("Uic", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance).SetValue(model, initialImport.LegalEntityBasic.Uic, null);
            }

            if (initialImport.PersonBasic != null)
            {
                model.GetType().GetProperty("Name", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance).SetValue(model, initialImport.PersonBasic.Name, null);
                model.GetType().GetProperty("NameAlt", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance).SetValue(model, initialImport.PersonBasic.NameAlt, null);
                model.GetType().GetProperty("Uic", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance).SetValue(model, initialImport.PersonBasic.Uic, null);
                // The import's Gender value is written to GenderId, so its type must match that
                // property or SetValue throws ArgumentException.
                model.GetType().GetProperty("GenderId", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance).SetValue(model, initialImport.PersonBasic.Gender, null);
                model.GetType().GetProperty("BirthDate", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance).SetValue(model, initialImport.PersonBasic.BirthDate, null);
                model.GetType().GetProperty("IsForeignBirth", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance).SetValue(model, initialImport.PersonBasic.IsForeignBirth, null);
                model.GetType().GetProperty("CitizenshipId", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance).SetValue(model, initialImport.PersonBasic.CitizenshipId, null);
            }
        }

        /// <summary>
        /// Deletes the lot user row and the given case link user row together, matched by that
        /// row's user and lot. When no lot user matches, neither row is removed and nothing is
        /// saved; SingleOrDefault throws if the same user appears twice on the lot.
        /// </summary>
        public void RemoveLotUserV2<TLotUser, TLot>(ApplicationCaseLinkUser applicationCaseLinkUser)
            where TLotUser : LotUser, new()
            where TLot : Lot
        {
            // remove user in lot
            var lotUser = context.Set<TLotUser>().SingleOrDefault(t => t.UserId == applicationCaseLinkUser.UserId && t.LotId == applicationCaseLinkUser.LotId);
            if (lotUser != null)
            {
                context.Set<TLotUser>().Remove(lotUser);
                context.ApplicationCaseLinkUsers.Remove(applicationCaseLinkUser);

                context.SaveChanges();
            }
        }

        /// <summary>
        /// Detaches a user from an existing lot named by the representative's LotNumber. When a
        /// case link is given, the removal is logged as an Actual row with State Erased, and other
        /// case links' rows for that lot become History. All writes share one transaction that
        /// commits at the end.
        /// </summary>
        private void RemoveLotUser<TLotUser, TLot>(Models.AuthorizedRepresentative authorizedRepresentative, int userId, int? appCaseLinkId)
            where TLotUser : LotUser, new()
            where TLot : Lot
        {
            using (var transaction = context.BeginTransaction())
            {
                var lotId = 0;
                // Non-scientist lots are found in the register by Number; the lot user row must
                // exist, because Single throws otherwise.
                if (typeof(TLotUser) != typeof(Lots.ScientistModule.Models.ScientistLotUser) && typeof(TLot) != typeof(ScientistLot))
                {
                    // find lot id
                    lotId = context.Set<TLot>().Single(t => t.Number == authorizedRepresentative.LotNumber).Id;

                    // remove user in lot
                    var lotUser = context.Set<TLotUser>().Single(t => t.UserId == userId && t.LotId == lotId);
                    context.Set<TLotUser>().Remove(lotUser);
                    context.SaveChanges();
                }
                else if (typeof(TLotUser) == typeof(Lots.ScientistModule.Models.ScientistLotUser) && typeof(TLot) == typeof(ScientistLot))
                {
                    // Scientist lots are resolved through the RAS service, and no local
                    // ScientistLotUser is removed; only the log row below is written. LotNumber
                    // must be non-null for the cast.
                    lotId = rasScientistCommitNomenclatureService.GetSingleScientistFromRasByLotNumber((int)authorizedRepresentative.LotNumber).LotId;
                }

                // Without a case link id the removal is not logged, and the LinkStatus of other
                // rows is left unchanged.
                if (appCaseLinkId != null)
                {
                    // insert app case link
                    var applicationCaseLinkUser = new ApplicationCaseLinkUser
                    {
                        ApplicationCaseLinkId = (int)appCaseLinkId,
                        LotId = lotId,
                        LotType = authorizedRepresentative.LotType,
                        UserId = userId,
                        State = authorizedRepresentative.State,
                        LinkStatus = LinkStatus.Actual
                    };
                    context.ApplicationCaseLinkUsers.Add(applicationCaseLinkUser);
                    context.SaveChanges();

                    // Runs inside the same transaction, so demoting the other case links commits
                    // together with the new row.
                    SetHistoryCaseLinkUsers(applicationCaseLinkUser);
                }

                transaction.Commit();
            }
        }

        /// <summary>
        /// Attaches a user to a lot and, when a case link id is given, logs the addition with
        /// LinkStatus Actual. The lot comes from lotId when supplied and otherwise from the
        /// representative's LotNumber; for scientists lotId is always replaced by the RAS lookup.
        /// </summary>
        private void CreateLotUser<TLotUser, TLot>(Models.AuthorizedRepresentative authorizedRepresentative, int currentUserId, int? lotId, int? appCaseLinkId)
            where TLotUser : LotUser, new()
            where TLot : Lot
        {
            using (var transaction = context.BeginTransaction())
            {
                // Holds the looked-up lot id only when lotId is null; otherwise it stays 0 and
                // both uses below take lotId instead.
                var id = 0;
                if (typeof(TLotUser) != typeof(Lots.ScientistModule.Models.ScientistLotUser) && typeof(TLot) != typeof(ScientistLot))
                {
                    if (lotId == null)
                    {
                        // find lot id
                        id = context.Set<TLot>().SingleOrDefault(t => t.Number == authorizedRepresentative.LotNumber).Id;
                    }

                    var lotUser = new TLotUser
                    {
                        LotId = lotId != null ? (int)lotId : id,
                        UserId = currentUserId
                    };

                    // An existing user and lot pair is passed to the validator as
                    // AuthorizedRepresentative_UserAndLotAreInRelationship before any insert.
                    if (context.Set<TLotUser>().Any(e => e.LotId == lotUser.LotId && e.UserId == lotUser.UserId))
                    {
                        validator.ThrowErrorMessage(SystemErrorCode.AuthorizedRepresentative_UserAndLotAreInRelationship);
                    }

                    context.Set<TLotUser>().Add(lotUser);
                    context.SaveChanges();
                }
                else if (typeof(TLotUser) == typeof(Lots.ScientistModule.Models.ScientistLotUser) && typeof(TLot) == typeof(ScientistLot))
                {
                    // No ScientistLotUser row is added locally for scientists; the RAS lookup only
                    // supplies the lot id stored on the log row.
                    lotId = rasScientistCommitNomenclatureService.GetSingleScientistFromRasByLotNumber((int)authorizedRepresentative.LotNumber).LotId;
                }

                // Example: a representative for organization lot 12 under case link 30 stores a
                // row (30, 12, Organization, Added, Actual), and then rows of other case links for
                // lot 12 turn History.
                if (appCaseLinkId != null)
                {
                    // insert app case link
                    var applicationCaseLinkUser = new ApplicationCaseLinkUser
                    {
                        ApplicationCaseLinkId = (int)appCaseLinkId,
                        LotId = lotId != null ? (int)lotId : id,
                        LotType = authorizedRepresentative.LotType,
                        UserId = currentUserId,
                        State = authorizedRepresentative.State,
                        LinkStatus = LinkStatus.Actual
                    };
                    context.ApplicationCaseLinkUsers.Add(applicationCaseLinkUser);
                    context.SaveChanges();

                    SetHistoryCaseLinkUsers(applicationCaseLinkUser);
                }

                transaction.Commit();
            }
        }

        /// <summary>
        /// Marks as History every row with the same lot type and lot id that belongs to another
        /// case link; rows of the same case link, older ones included, stay as they are. Example:
        /// rows for Complex lot 8 exist under links 4 and 6, and a new row under link 6 sets link
        /// 4's rows to History.
        /// </summary>
        private void SetHistoryCaseLinkUsers(ApplicationCaseLinkUser appCaseLinkUser)
        {
            var historyCaseLinksUsers = context.ApplicationCaseLinkUsers.Where(t => t.ApplicationCaseLinkId != appCaseLinkUser.ApplicationCaseLinkId && t.LotType == appCaseLinkUser.LotType && t.LotId == appCaseLinkUser.LotId).ToList();
            foreach (var t in historyCaseLinksUsers)
            {
                t.LinkStatus = LinkStatus.History;
            }
            context.SaveChanges();
        }

        /// <summary>
        /// Restores the previous case link for a lot. Among rows of other case links with the same
        /// lot type and lot id, the row with the highest Id picks the case link, and all of that
        /// link's rows become Actual. Example: rows 10 (link 5), 14 and 15 (link 7) select link 7,
        /// so rows 14 and 15 turn Actual while row 10 is unchanged. Rows of the passed link are
        /// never touched, and nothing is saved when there are no other rows.
        /// </summary>
        public void SetActualCaseLinkUsers(ApplicationCaseLinkUser appCaseLinkUser)
        {
            var actualCaseLinkUsers = context.ApplicationCaseLinkUsers.OrderByDescending(a => a.Id).Where(t => t.ApplicationCaseLinkId != appCaseLinkUser.ApplicationCaseLinkId && t.LotType == appCaseLinkUser.LotType && t.LotId == appCaseLinkUser.LotId).ToList();
            if (actualCaseLinkUsers.Count() > 0)
            {
                var lastHistoryCaseLinkUser = actualCaseLinkUsers.FirstOrDefault();
                if (lastHistoryCaseLinkUser != null)
                {
                    foreach (var t in actualCaseLinkUsers.Where(t => t.ApplicationCaseLinkId == lastHistoryCaseLinkUser.ApplicationCaseLinkId).ToList())
                    {
                        t.LinkStatus = LinkStatus.Actual;
                    }
                }
                context.SaveChanges();
            }
        }

        /// <summary>
        /// Asks EMS for the root of the document's case, then calls DocCaseLink/Update with
        /// register name "rnd" and the case link id as registerEntryId. It returns true only for
        /// HTTP 200; the delete flag clears caseId so the same endpoint also unlinks.
        /// </summary>
        public bool UpdateLinkToEms(int docId, int applicationCaseLinkId, HttpRequestMessage request, bool delete)
        {
            using (var http = new HttpClient())
            {
                var bearerToken = GetBearerToken(request);
                http.BaseAddress = new Uri(ConfigurationProvider.Configuration.Urls["ems"]);
                http.DefaultRequestHeaders.Accept.Clear();
                http.DefaultRequestHeaders.Add("Authorization", bearerToken);
                var response = http.GetAsync(ConfigurationProvider.Configuration.Urls["ems"] + "/api/DocCaseLink/GetRootDocId/" + docId.ToString()).Result;
                // Defaults used when the document is its own root or the root lookup fails: the
                // document id goes in caseId and docId stays null.
                var caseId = docId.ToString();
                string docIdFinal = null;
                if (response.IsSuccessStatusCode)
                {
                    var result = response.Content.ReadAsStringAsync();
                    result.Wait();
                    // int.Parse requires the body to be a bare integer and throws FormatException
                    // otherwise.
                    var rootDocId = int.Parse(result.Result);
                    // Example: docId 42 with root 17 sends caseId 17 and docId 42, while docId 17
                    // with root 17 sends caseId 17 and no docId. These are the two forms DeleteLot
                    // searches for in DocCaseLinks.
                    if (rootDocId != docId)
                    {
                        docIdFinal = docId.ToString();
                        caseId = rootDocId.ToString();
                    }
                }
                // The collection's ToString URL-encodes the values when it is appended after the
                // question mark below.
                var queryString = HttpUtility.ParseQueryString(string.Empty);
                queryString["registerName"] = "rnd";
                queryString["registerEntryId"] = applicationCaseLinkId.ToString();
                // With delete set, caseId is cleared while docId is still sent for non-root
                // documents.
                queryString["caseId"] = delete ? null : caseId;
                queryString["docId"] = docIdFinal;
                var response2 = http.GetAsync(ConfigurationProvider.Configuration.Urls["ems"] + "/api/DocCaseLink/Update?" + queryString).Result;
                // Only 200 counts as success; other 2xx codes, such as 204, return false.
                return response2.StatusCode == System.Net.HttpStatusCode.OK;
            }
        }

        /// <summary>
        /// Saves immediately so the database assigns the Id that callers send to EMS and store in
        /// commit.ApplicationCaseLinkId; CreateDate uses local server time.
        /// </summary>
        public ApplicationCaseLink InsertApplicationCaseLink(int docId, int? commitId, LotTypeEnum? lotType, int userId)
        {
            var applicationCaseLink = new ApplicationCaseLink()
            {
                DocId = docId,
                CommitId = commitId,
                LotType = lotType,
                CreateDate = DateTime.Now,
                UserId = userId,
            };
            context.ApplicationCaseLinks.Add(applicationCaseLink);

            context.SaveChanges();

            return applicationCaseLink;
        }

        /// <summary>
        /// Reverses the lot user change recorded on one case link user row: an Erased row adds the
        /// user back to the lot, and an Added row removes the user. It then clears the document's
        /// link in EMS and re-activates the previous case link's rows for that lot. Neither the row
        /// itself nor the case link is deleted here.
        /// </summary>
        public void RemoveAuthorizedRepresentative<TLotUser>(ApplicationCaseLinkUser applicationCaseLinkUser, ApplicationCaseLink applicationCaseLink,
            HttpRequestMessage request)

            where TLotUser : LotUser, new()
        {
            if (applicationCaseLinkUser.State == AuthorizedRepresentativeStateEnum.Erased)
            {
                // restore user in lot
                var tmp = new TLotUser()
                {
                    LotId = applicationCaseLinkUser.LotId,
                    UserId = applicationCaseLinkUser.UserId
                };
                // Only staged here; the SaveChanges below stores it together with any other
                // pending changes.
                context.Set<TLotUser>().Add(tmp);
            }

            if (applicationCaseLinkUser.State == AuthorizedRepresentativeStateEnum.Added)
            {
                // remove user in lot
                var lotUser = context.Set<TLotUser>().Single(t => t.LotId == applicationCaseLinkUser.LotId && t.UserId == applicationCaseLinkUser.UserId);
                context.Set<TLotUser>().Remove(lotUser);
            }

            context.SaveChanges();

            // update DocCaseLink to EMS
            var applicationCaseLinkUserFinal = context.Set<TLotUser>().FirstOrDefault(t => t.LotId == applicationCaseLinkUser.LotId);

            // delete is true, so EMS receives the update with caseId cleared.
            if (UpdateLinkToEms(applicationCaseLink.DocId, applicationCaseLink.Id, request, true))
            {
                context.SaveChanges();
            }
            else
            {
                // The lot user change is already saved at this point, so an EMS failure leaves it
                // in place.
                validator.ThrowErrorMessage(SystemErrorCode.System_Ems_UpdateDocCaseLinkNotSuccessful);
            }

            // Runs last, after the EMS call, so the earlier link's rows are marked Actual again
            // only once the document has been unlinked.
            SetActualCaseLinkUsers(applicationCaseLinkUser);
        }

        /// <summary>
        /// Keeps only the credential part of the incoming Authorization header and prefixes "Bearer
        /// ", whatever scheme the caller used; a request without that header throws
        /// NullReferenceException.
        /// </summary>
        private string GetBearerToken(HttpRequestMessage request)
        {
            var bearerToken = request.Headers.Authorization.Parameter;
            return ("Bearer " + bearerToken);
        }
    }
}
