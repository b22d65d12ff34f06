/*
 * Serves Web API endpoints that read and undo links between electronically signed applications and
 * case records. Get loads one ApplicationCaseLink and its link users, fetches the signed document
 * through EmsService, and, when the link points at a commit, uses the link's LotType to pick which
 * commit table supplies name and lot details for the reply. UnlinkDoc reverses a link inside one
 * database transaction. It first removes each link user's lot membership through EmsService. When
 * a commit exists, it also deletes the commit's lot if that commit is still present. It then
 * deletes the link. Get and UnlinkDoc each create an ActionWorkflow note naming the id before they
 * look up the link.
 */
using AbInfrastructure.EntityData.Models;
using LanriZa.ActionWorkflows.Models;
using LanriZa.ActionWorkflows.Services;
using LanriZa.ComplexModule.Models;
using LanriZa.Ems.Dtos;
using LanriZa.Ems.Enums;
using LanriZa.Ems.Models;
using LanriZa.FinancedOrganizationModule.Models;
using LanriZa.FinancedOrganizationModule.Models.Parts;
using LanriZa.FinancingOrganizationModule.Models.Parts;
using LanriZa.FinancingOrganizationModule.Models;
using LanriZa.Infrastructure.DomainValidation;
using LanriZa.Lots.ComplexModule.Models;
using LanriZa.Lots.FinancedOrganizationModule.Models;
using LanriZa.Lots.FinancingOrganizationModule.Models;
using LanriZa.OrganizationModule.Models;
using LanriZa.Lots.ScientistModule.Models;
using LanriZa.OrganizationModule;
using LanriZa.ScientistModule;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Web.Http;

namespace LanriZa.Ems
{
    /// <summary>
    /// Every action requires an authenticated caller, and all routes sit under
    /// api/ApplicationDetails.
    /// </summary>
    [Authorize]
    [RoutePrefix("api/ApplicationDetails")]
    public class ApplicationDetailsController : ApiController
    {
        /// <summary>
        /// Database context for every read and delete here; UnlinkDoc also opens its transaction on
        /// it.
        /// </summary>
        private readonly RisDbContext context;
        /// <summary>
        /// Supplies users (GetUser, PopulateUsers), fetches the signed document, and performs the
        /// lot-membership and lot removals during unlink.
        /// </summary>
        private readonly EmsService emsService;
        private readonly DomainValidator domainValidator;
        /// <summary>
        /// Creates the audit note that Get and UnlinkDoc write before doing their work.
        /// </summary>
        private readonly ActionWorkflowService actionWorkflowService;
        /// <summary>
        /// All four dependencies come in through the constructor, and none of them is null-checked.
        /// </summary>
        public ApplicationDetailsController(RisDbContext context, 
            EmsService emsService, 
            DomainValidator domainValidator, 
            ActionWorkflowService actionWorkflowService)
        {
            this.context = context;
            this.emsService = emsService;
            this.domainValidator = domainValidator;
            this.actionWorkflowService = actionWorkflowService;
        }


        [Route("CaseLinkData")]
        [HttpPost]
        public IHttpActionResult CaseLinkData(ICollection<int> ids)
        {
            // ToList runs the id filter as one database query, and only then does the Select
            // lambda run in memory over the results. AsNoTracking keeps the loaded links out of
            // the change tracker. An empty ids collection yields an empty array in the response.
            var applicationsCaseLinks = context.ApplicationCaseLinks.AsNoTracking()
                .Where(p => ids.Contains(p.Id)).ToList()
                .Select(e =>
                {
                    return new { todo = "implement" };
                });
                return Ok(applicationsCaseLinks);
        }

        /// <summary>
        /// Returns an ApplicationDetailsDto for one link. The int route constraint keeps
        /// non-numeric segments from matching this action.
        /// </summary>
        [Route("{applicationCaseId:int}")]
        public IHttpActionResult Get(int applicationCaseId)
        {
            // The note is created before the link lookup, so a request for an unknown id still
            // reaches this step.
            var actionWorkflow = new ActionWorkflow()
            {
                Note = $"ApplicationDetails:Get: Преглед на заявление с ел. подпис с id: {applicationCaseId}"
            };
            actionWorkflowService.Create(actionWorkflow);

            // Single throws when no link has this id, so an unknown id ends in an unhandled
            // exception rather than a not-found reply.
            var applicationCaseLink = context.ApplicationCaseLinks
                .Single(t => t.Id == applicationCaseId);
            // User does not come from this query; EmsService fills it on the loaded entity before
            // the entity is serialized.
            applicationCaseLink.User = emsService.GetUser(applicationCaseLink.UserId);
            // When a commit is set, the link's LotType chooses one of five branches. The branches
            // differ only in the commit set and the basic-part navigation they read. When no
            // commit is set, the else branch returns the document and users with no lot summary.
            if (applicationCaseLink.CommitId != null)
            {
                if (applicationCaseLink.LotType == LotTypeEnum.Organization)
                {
                    // Single throws if the stored CommitId matches no organization commit. The
                    // Include loads the basic part's entity so that its name can be read below.
                    var commit = context.OrganizationCommits
                        .Include(t => t.OrganizationBasicPart.Entity)
                        .Single(t => t.Id == applicationCaseLink.CommitId);
                    // The current HTTP request is passed along to EmsService with the document id.
                    var emsDoc = emsService.GetDocFromEms(applicationCaseLink.DocId, Request);
                    // These rows are tracked. The User and LotInformation values assigned below
                    // serve only this response, because nothing in Get calls SaveChanges.
                    var applicationCaseLinkUsers = context.ApplicationCaseLinkUsers
                       .Where(t => t.ApplicationCaseLinkId == applicationCaseId)
                       .ToList();

                    // Each link user costs one GetUser call and one commit query, so the work
                    // grows with the number of users.
                    foreach (ApplicationCaseLinkUser item in applicationCaseLinkUsers)
                    {

                        item.User = emsService.GetUser(item.UserId);
                        // Each user's lot is looked up in the commit set that matches the link's
                        // LotType, not the user's own LotType. There is no ordering, so First
                        // returns whichever matching commit the database yields first, and it
                        // throws if the lot has no commit. Example: for LotId 7 with commits 12
                        // and 15, either commit may appear, and both carry that lot's number.
                        item.LotInformation = context.OrganizationCommits
                       .Include(t => t.OrganizationBasicPart.Entity)
                       .Include(c => c.Lot)
                       .Where(a => a.LotId == item.LotId)
                       .Select(s => new LotInformation()
                       {
                           CommitId = s.Id,
                           BasicPartName = s.OrganizationBasicPart.Entity.Name,
                           LotNumber = s.Lot.Number,
                       }).First();
                    }
                    // Summary of the linked commit itself. It carries CommitState but no
                    // LotNumber, the reverse of the per-user entries. The null-conditional chain
                    // leaves BasicPartName null when the part or its entity is missing.
                    var lotInformation = new LotInformation()
                    {
                        BasicPartName = commit.OrganizationBasicPart?.Entity?.Name,
                        CommitId = commit.Id,
                        CommitState = commit.State
                    };

                    // Attaching the users here nests them inside ApplicationCaseLink in the DTO
                    // rather than in a separate field.
                    applicationCaseLink.ApplicationCaseLinkUsers = applicationCaseLinkUsers;
                    return Ok(new ApplicationDetailsDto()
                    {
                        LotInformation = lotInformation,
                        EmsDoc = emsDoc,
                        ApplicationCaseLink = applicationCaseLink
                    });
                }
                else if (applicationCaseLink.LotType == LotTypeEnum.FinancedOrganization)
                {
                    // Same steps as the organization branch, run against financed-organization
                    // commits and their basic part.
                    var commit = context.FinancedOrganizationCommits
                        .Include(t => t.FinancedOrganizationBasicPart.Entity)
                        .Single(t => t.Id == applicationCaseLink.CommitId);
                    var emsDoc = emsService.GetDocFromEms(applicationCaseLink.DocId, Request);
                    var applicationCaseLinkUsers = context.ApplicationCaseLinkUsers
                       .Where(t => t.ApplicationCaseLinkId == applicationCaseId)
                       .ToList();

                    foreach (ApplicationCaseLinkUser item in applicationCaseLinkUsers)
                    {

                        item.User = emsService.GetUser(item.UserId);
                        item.LotInformation = context.FinancedOrganizationCommits
                       .Include(t => t.FinancedOrganizationBasicPart.Entity)
                       .Include(c => c.Lot)
                       .Where(a => a.LotId == item.LotId)
                       .Select(s => new LotInformation()
                       {
                           CommitId = s.Id,
                           BasicPartName = s.FinancedOrganizationBasicPart.Entity.Name,
                           LotNumber = s.Lot.Number,
                       }).First();
                    }
                    var lotInformation = new LotInformation()
                    {
                        BasicPartName = commit.FinancedOrganizationBasicPart?.Entity?.Name,
                        CommitId = commit.Id,
                        CommitState = commit.State
                    };

                    applicationCaseLink.ApplicationCaseLinkUsers = applicationCaseLinkUsers;
                    return Ok(new ApplicationDetailsDto()
                    {
                        LotInformation = lotInformation,
                        EmsDoc = emsDoc,
                        ApplicationCaseLink = applicationCaseLink
                    });
                }
                else if (applicationCaseLink.LotType == LotTypeEnum.FinancingOrganization)
                {
                    // Same steps as the organization branch, run against financing-organization
                    // commits and their basic part.
                    var commit = context.FinancingOrganizationCommits
                        .Include(t => t.FinancingOrganizationBasicPart.Entity)
                        .Single(t => t.Id == applicationCaseLink.CommitId);
                    var emsDoc = emsService.GetDocFromEms(applicationCaseLink.DocId, Request);
                    var applicationCaseLinkUsers = context.ApplicationCaseLinkUsers
                       .Where(t => t.ApplicationCaseLinkId == applicationCaseId)
                       .ToList();

                    foreach (ApplicationCaseLinkUser item in applicationCaseLinkUsers)
                    {

                        item.User = emsService.GetUser(item.UserId);
                        item.LotInformation = context.FinancingOrganizationCommits
                       .Include(t => t.FinancingOrganizationBasicPart.Entity)
                       .Include(c => c.Lot)
                       .Where(a => a.LotId == item.LotId)
                       .Select(s => new LotInformation()
                       {
                           CommitId = s.Id,
                           BasicPartName = s.FinancingOrganizationBasicPart.Entity.Name,
                           LotNumber = s.Lot.Number,
                       }).First();
                    }
                    var lotInformation = new LotInformation()
                    {
                        BasicPartName = commit.FinancingOrganizationBasicPart?.Entity?.Name,
                        CommitId = commit.Id,
                        CommitState = commit.State
                    };

                    applicationCaseLink.ApplicationCaseLinkUsers = applicationCaseLinkUsers;
                    return Ok(new ApplicationDetailsDto()
                    {
                        LotInformation = lotInformation,
                        EmsDoc = emsDoc,
                        ApplicationCaseLink = applicationCaseLink
                    });
                }
                else if (applicationCaseLink.LotType == LotTypeEnum.Complex)
                {
                    // Same steps as the organization branch, run against complex commits and their
                    // basic part.
                    var commit = context.ComplexCommits
                        .Include(t => t.ComplexBasicPart.Entity)
                        .Single(t => t.Id == applicationCaseLink.CommitId);
                    var emsDoc = emsService.GetDocFromEms(applicationCaseLink.DocId, Request);
                    var applicationCaseLinkUsers = context.ApplicationCaseLinkUsers
                       .Where(t => t.ApplicationCaseLinkId == applicationCaseId)
                       .ToList();

                    foreach (ApplicationCaseLinkUser item in applicationCaseLinkUsers)
                    {

                        item.User = emsService.GetUser(item.UserId);
                        item.LotInformation = context.ComplexCommits
                       .Include(t => t.ComplexBasicPart.Entity)
                       .Include(c => c.Lot)
                       .Where(a => a.LotId == item.LotId)
                       .Select(s => new LotInformation()
                       {
                           CommitId = s.Id,
                           BasicPartName = s.ComplexBasicPart.Entity.Name,
                           LotNumber = s.Lot.Number,
                       }).First();
                    }
                    var lotInformation = new LotInformation()
                    {
                        BasicPartName = commit.ComplexBasicPart?.Entity?.Name,
                        CommitId = commit.Id,
                        CommitState = commit.State
                    };

                    applicationCaseLink.ApplicationCaseLinkUsers = applicationCaseLinkUsers;
                    return Ok(new ApplicationDetailsDto()
                    {
                        LotInformation = lotInformation,
                        EmsDoc = emsDoc,
                        ApplicationCaseLink = applicationCaseLink
                    });
                }
                else if (applicationCaseLink.LotType == LotTypeEnum.Scientist)
                {
                    // Same steps as the organization branch, run against scientist commits and
                    // their basic part.
                    var commit = context.ScientistCommits
                        .Include(t => t.ScientistBasicPart.Entity)
                        .Single(t => t.Id == applicationCaseLink.CommitId);
                    var emsDoc = emsService.GetDocFromEms(applicationCaseLink.DocId, Request);
                    var applicationCaseLinkUsers = context.ApplicationCaseLinkUsers
                       .Where(t => t.ApplicationCaseLinkId == applicationCaseId)
                       .ToList();

                    foreach (ApplicationCaseLinkUser item in applicationCaseLinkUsers)
                    {
                        item.User = emsService.GetUser(item.UserId);
                        item.LotInformation = context.ScientistCommits
                       .Include(t => t.ScientistBasicPart.Entity)
                       .Include(c => c.Lot)
                       .Where(a => a.LotId == item.LotId)
                       .Select(s => new LotInformation()
                       {
                           CommitId = s.Id,
                           BasicPartName = s.ScientistBasicPart.Entity.Name,
                           LotNumber = s.Lot.Number
                       }).First();
                    }
                    var lotInformation = new LotInformation()
                    {
                        BasicPartName = commit.ScientistBasicPart?.Entity?.Name,
                        CommitId = commit.Id,
                        CommitState = commit.State
                    };

                    applicationCaseLink.ApplicationCaseLinkUsers = applicationCaseLinkUsers;
                    return Ok(new ApplicationDetailsDto()
                    {
                        LotInformation = lotInformation,
                        EmsDoc = emsDoc,
                        ApplicationCaseLink = applicationCaseLink
                    });
                }
            }
            else
            {
                // With no commit, the document is still fetched, but link users are filled by
                // PopulateUsers instead of the per-lot commit queries.
                var emsDoc = emsService.GetDocFromEms(applicationCaseLink.DocId, Request);
                // The loaded link's Id equals applicationCaseId, because Single matched on it.
                var applicationCaseLinkUsers = context.ApplicationCaseLinkUsers
                        .Where(t => t.ApplicationCaseLinkId == applicationCaseLink.Id)
                        .ToList();

                foreach (var item in applicationCaseLinkUsers)
                {
                    emsService.PopulateUsers(item);
                }
                applicationCaseLink.ApplicationCaseLinkUsers = applicationCaseLinkUsers;
                // LotInformation is null in this case, so callers must handle a missing lot
                // summary.
                return Ok(new ApplicationDetailsDto()
                {
                    LotInformation = null,
                    EmsDoc = emsDoc,
                    ApplicationCaseLink = applicationCaseLink
                });
            }

            // Reached only when CommitId is set and LotType is none of the five handled values.
            // The reply is then 200 with an empty body.
            return Ok();
        }

        /// <summary>
        /// Reverses a link in one transaction and returns a fixed confirmation string. Single
        /// throws on an unknown id before anything is deleted.
        /// </summary>
        [Route("{id:int}/UnlinkDoc")]
        [HttpPut]
        public IHttpActionResult UnlinkDoc(int id)
        {
            // The note is created before the transaction begins.
            var actionWorkflow = new ActionWorkflow()
            {
                Note = $"ApplicationDetails:UnlinkDoc: Прекъсване на връзка с преписка и връщане на промените на заявление с ел. подпис с id: {id}"
            };
            actionWorkflowService.Create(actionWorkflow);
            // If any step throws before Commit, the using block disposes the transaction without
            // committing it.
            using (var transaction = context.BeginTransaction())
            {
                var applicationCaseLink = context.ApplicationCaseLinks
                   .Single(t => t.Id == id);

                // The list is loaded once, before the branch, so both paths act on the same users.
                var applicationCaseLinkUsers = context.ApplicationCaseLinkUsers
                   .Where(t => t.ApplicationCaseLinkId == id)
                   .ToList();

                // Without a commit, users are removed as authorized representatives. With a
                // commit, they are removed as lot users of the committed lot.
                if (applicationCaseLink.CommitId == null)
                {
                    foreach (var item in applicationCaseLinkUsers)
                    {
                        // Each user's own LotType picks the lot-user type. A user whose LotType
                        // matches none of the five gets no representative removal but is still
                        // deleted below.
                        if (item.LotType == LotTypeEnum.Scientist)
                        {
                            // The link and the current request go along so EmsService can act on
                            // the representative record for this user.
                            emsService.RemoveAuthorizedRepresentative<ScientistLotUser>(item, applicationCaseLink, Request);

                        }
                        else if (item.LotType == LotTypeEnum.Organization)
                        {
                            emsService.RemoveAuthorizedRepresentative<OrganizationLotUser>(item, applicationCaseLink, Request);
                        }
                        else if (item.LotType == LotTypeEnum.FinancedOrganization)
                        {
                            emsService.RemoveAuthorizedRepresentative<FinancedOrganizationLotUser>(item, applicationCaseLink, Request);

                        }
                        else if (item.LotType == LotTypeEnum.FinancingOrganization)
                        {
                            emsService.RemoveAuthorizedRepresentative<FinancingOrganizationLotUser>(item, applicationCaseLink, Request);

                        }
                        else if (item.LotType == LotTypeEnum.Complex)
                        {
                            emsService.RemoveAuthorizedRepresentative<ComplexLotUser>(item, applicationCaseLink, Request);

                        }
                    }
                    // Users are deleted and saved before the link, so the link row is removed only
                    // after the rows whose ApplicationCaseLinkId refers to it.
                    context.ApplicationCaseLinkUsers.RemoveRange(applicationCaseLinkUsers);
                    context.SaveChanges();
                    // A second SaveChanges persists the link's removal as its own step within the
                    // same transaction.
                    context.ApplicationCaseLinks.Remove(applicationCaseLink);
                    context.SaveChanges();
                    
                }
                else
                {
                    // Each user's own LotType picks the lot-user and lot types given to
                    // RemoveLotUserV2. Users with any other LotType are left untouched here.
                    foreach (var item in applicationCaseLinkUsers)
                    {
                        if (item.LotType == LotTypeEnum.Organization)
                        {
                            emsService.RemoveLotUserV2<OrganizationLotUser, OrganizationLot>(item);
                        }
                        else if (item.LotType == LotTypeEnum.Scientist)
                        {
                            emsService.RemoveLotUserV2<ScientistLotUser, ScientistLot>(item);
                        }
                        else if (item.LotType == LotTypeEnum.FinancedOrganization)
                        {
                            emsService.RemoveLotUserV2<FinancedOrganizationLotUser, FinancedOrganizationLot>(item);
                        }
                        else if (item.LotType == LotTypeEnum.FinancingOrganization)
                        {
                            emsService.RemoveLotUserV2<FinancingOrganizationLotUser, FinancingOrganizationLot>(item);
                        }
                        else if (item.LotType == LotTypeEnum.Complex)
                        {
                            emsService.RemoveLotUserV2<ComplexLotUser, ComplexLot>(item);
                        }
                    }

                    // The link's LotType picks the commit set. SingleOrDefault turns a commit that
                    // is already gone into a skipped step rather than an exception. It throws only
                    // if several commits share the id.
                    if (applicationCaseLink.LotType == LotTypeEnum.Organization)
                    {
                        var organizationCommit = context.OrganizationCommits.SingleOrDefault(t => t.Id == applicationCaseLink.CommitId);
                        if (organizationCommit != null)
                        {
                            // DeleteLot receives the link and request, not the loaded commit. The
                            // commit is read only to decide whether to call it.
                            emsService.DeleteLot<OrganizationLot, OrganizationCommit>(applicationCaseLink, Request);
                        }
                    }
                    else if (applicationCaseLink.LotType == LotTypeEnum.Scientist)
                    {
                        // Same existence check and lot deletion, for scientist commits.
                        var scientistCommit = context.ScientistCommits.SingleOrDefault(t => t.Id == applicationCaseLink.CommitId);
                        if (scientistCommit != null)
                        {
                            emsService.DeleteLot<ScientistLot, ScientistCommit>(applicationCaseLink, Request);
                        }
                    }
                    else if (applicationCaseLink.LotType == LotTypeEnum.FinancedOrganization)
                    {
                        // Same existence check and lot deletion, for financed-organization
                        // commits.
                        var financedOrganizationCommit = context.FinancedOrganizationCommits.SingleOrDefault(t => t.Id == applicationCaseLink.CommitId);
                        if (financedOrganizationCommit != null)
                        {
                            emsService.DeleteLot<FinancedOrganizationLot, FinancedOrganizationCommit>(applicationCaseLink, Request);
                        }
                    }
                    else if (applicationCaseLink.LotType == LotTypeEnum.FinancingOrganization)
                    {
                        // Same existence check and lot deletion, for financing-organization
                        // commits.
                        var financingOrganizationCommit = context.FinancingOrganizationCommits.SingleOrDefault(t => t.Id == applicationCaseLink.CommitId);
                        if (financingOrganizationCommit != null)
                        {
                            emsService.DeleteLot<FinancingOrganizationLot, FinancingOrganizationCommit>(applicationCaseLink, Request);
                        }
                    }
                    else if (applicationCaseLink.LotType == LotTypeEnum.Complex)
                    {
                        // Same existence check and lot deletion, for complex commits.
                        var complexCommit = context.ComplexCommits.SingleOrDefault(t => t.Id == applicationCaseLink.CommitId);
                        if (complexCommit != null)
                        {
                            emsService.DeleteLot<ComplexLot, ComplexCommit>(applicationCaseLink, Request);
                        }
                    }
                    
                    // In this path no RemoveRange on the link users appears here. Only the link
                    // itself is removed and saved after the lot work.
                    context.ApplicationCaseLinks.Remove(applicationCaseLink);
                    context.SaveChanges();

                }


                // Commit makes every SaveChanges in the chosen path permanent together.
                transaction.Commit();

                // Replies 200 with the fixed string applicationDetails as the body.
                return Ok("applicationDetails");
            }
        }
    }
}
