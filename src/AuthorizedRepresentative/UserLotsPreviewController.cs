/*
 * Builds the lot preview list for a public user by reading, for each lot type, the commits in the
 * Draft, Declined, Review or Approved states and taking the highest-Id commit per lot as its
 * current one. Organization and complex lots get their ids from LotUserService, while financed
 * person, financed organization, financing organization and scientist lots use that type's
 * lot-user table filtered by the current UserId. Organization lots are loaded into memory and put
 * in a tree order of up to three levels. The other queries stay deferred until appended to the
 * result, organization lots first.
 */
using AbInfrastructure.EntityData.Models;
using AbInfrastructure.Register;
using LanriZa.AuthorizedRepresentative.GroupModificationModule.Models;
using LanriZa.ComplexModule.Models;
using LanriZa.FinancedOrganizationModule.Models;
using LanriZa.FinancedPersonModule.Models;
using LanriZa.FinancingOrganizationModule.Models;
using LanriZa.Infrastructure.OAuth;
using LanriZa.Lots.FinancedOrganizationModule.Models;
using LanriZa.Lots.FinancedPersonModule.Models;
using LanriZa.Lots.FinancingOrganizationModule.Models;
using LanriZa.Lots.ScientistModule.Models;
using LanriZa.OrganizationModule;
using LanriZa.Portal.Models;
using LanriZa.ScientistModule;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Web.Http;

namespace LanriZa.AuthorizedRepresentative
{
    [Authorize]
    [RoutePrefix("api/User/LotsPreview")]
    public class UserLotsPreviewController : ApiController
    {
        /// <summary>
        /// Database context shared by every query in Get; the four non-organization, non-complex
        /// queries run against it only when the result list is filled.
        /// </summary>
        private readonly RisDbContext context;
        /// <summary>
        /// Gives the lot ids the current user may see for organization and complex lots.
        /// </summary>
        private readonly LotUserService lotUserService;
        /// <summary>
        /// Supplies IsPublicUser for the entry check and UserId for the lot-user and group
        /// modification filters.
        /// </summary>
        private readonly UserContext userContext;

        public UserLotsPreviewController(RisDbContext context, LotUserService lotUserService, UserContext userContext)
        {
            this.context = context;
            this.lotUserService = lotUserService;
            this.userContext = userContext;
        }

        /// <summary>
        /// The empty route template maps this action to a GET on the prefix itself.
        /// </summary>
        [Route("")]
        [HttpGet]
        public IEnumerable<LotDto> Get()
        {
            // Any caller whose context is not a public user gets a plain Exception rather than a
            // list.
            if (!userContext.IsPublicUser) throw new Exception("Only for representatives");

            // These ids are used inside the query below, so they filter commits on the database
            // side.
            var orgLotIds = lotUserService.GetAuthorizedLotIds(typeof(OrganizationLot));

            // Grouping by the Lot navigation rather than LotId gives access to lot.Number for the
            // name. Each of CommitId, CommitState and Name repeats
            // OrderByDescending(Id).FirstOrDefault(), so all three come from the same newest
            // commit. Because + binds tighter than ??, the entity name is used whenever it is not
            // null, and the Uic and lot number terms only apply when it is null. ParentLotId is
            // read from a Draft or Declined commit of the lot whose basic part state is 3 or 4.
            var orgLots = context.Set<OrganizationCommit>()
                .Where(e => (e.State == CommitState.Draft || e.State == CommitState.Declined || e.State == CommitState.Review || e.State == CommitState.Approved))
                .Where(e => orgLotIds.Contains(e.LotId))
                .GroupBy(e => e.Lot, (lot, collection) => new LotDto
                {
                    LotId = lot.Id,
                    Type = LotType.ScientificOrganization,
                    CommitId = collection.OrderByDescending(e => e.Id).FirstOrDefault().Id,
                    CommitState = collection.OrderByDescending(e => e.Id).FirstOrDefault().State,
                    Name = collection.OrderByDescending(e => e.Id).FirstOrDefault().OrganizationBasicPart.Entity.Name ?? " " +
                    collection.OrderByDescending(e => e.Id).FirstOrDefault().OrganizationBasicPart.Entity.Uic ?? " " + lot.Number ?? "",
                    ModificationData = context.GroupModifications.Where(t => (int)t.State != 5 && (int)t.LotType == 1 && t.UserId == userContext.UserId && collection.Select(c => c.LotId).Contains(t.LotId)),
                    ParentLotId = context.OrganizationCommits
                        .FirstOrDefault(s => s.LotId == lot.Id
                            && (s.State == CommitState.Draft || s.State == CommitState.Declined)
                            && ((int)s.OrganizationBasicPart.State == 4 || (int)s.OrganizationBasicPart.State == 3))
                        .OrganizationBasicPart.Entity.OrganizationLotId
                })
                .ToList();

            // Example: A and D have no parent, B's parent is A, C's parent is B. Null ParentLotId
            // values sort first in LINQ to Objects, so the order is A, D, B, C. A has children, so
            // A gets depth 0, B depth 1 and C depth 2; D gets depth 0; B and C are then skipped.
            // The result is A, B, C, D.
            var newcommits = new List<LotDto>();
            foreach (var zeroLevelItem in (orgLots.OrderBy(s => s.ParentLotId).ThenBy(s => s.Name)))
            {
                // A lot already placed as a child or grandchild of an earlier parent is not added
                // a second time.
                if (newcommits.Any(s => zeroLevelItem.LotId == s.LotId)) continue;
                // Only a lot that is the parent of another loaded lot starts a subtree; lots
                // nested deeper than two levels below it are not walked here.
                if (orgLots.Any(s => zeroLevelItem.LotId == s.ParentLotId))
                {
                    zeroLevelItem.DeepLevel = 0;
                    newcommits.Add(zeroLevelItem);
                    // Children are ordered by name within their parent, independent of the outer
                    // ParentLotId order.
                    foreach (var firstLevelItem in (orgLots.Where(t => t.ParentLotId == zeroLevelItem.LotId).OrderBy(t => t.Name)))
                    {
                        firstLevelItem.DeepLevel = 1;
                        newcommits.Add(firstLevelItem);
                        foreach (var secondLevelItem in (orgLots.Where(t => t.ParentLotId == firstLevelItem.LotId).OrderBy(t => t.Name)))
                        {
                            secondLevelItem.DeepLevel = 2;
                            newcommits.Add(secondLevelItem);
                        }
                    }

                    // The subtree is complete, so the plain depth-0 add below is skipped for this
                    // parent.
                    continue;
                }
                // A lot with no children is listed as a top-level entry.
                zeroLevelItem.DeepLevel = 0;
                newcommits.Add(zeroLevelItem);
            }
            // Appends any loaded lot that the loop above did not place, so none of them is dropped
            // from the result.
            newcommits.AddRange(orgLots.Except(newcommits));

            // Only the query is built here; it is used as a subquery in the Contains below.
            var financedPersonLotIds = context.FinancedPersonLotUsers
                .Where(e => e.UserId == userContext.UserId)
                .Select(e => e.LotId); ;

            // Grouped by LotId, with the newest commit supplying id, state and name; the name
            // falls back to a space-prefixed Uic only when the entity name is null.
            // ModificationData is limited to the current user's group modifications for lots in
            // the group, with LotType code 5 and any state except 5.
            var financedPersonLots = context.Set<FinancedPersonCommit>()
                .Where(e => (e.State == CommitState.Draft || e.State == CommitState.Declined || e.State == CommitState.Review || e.State == CommitState.Approved))
                .Where(e => financedPersonLotIds.Contains(e.LotId))
                .GroupBy(e => e.LotId, (lotId, collection) => new LotDto
                {
                    LotId = lotId,
                    Type = LotType.FinancedPerson,
                    CommitId = collection.OrderByDescending(e => e.Id).FirstOrDefault().Id,
                    CommitState = collection.OrderByDescending(e => e.Id).FirstOrDefault().State,
                    Name = collection.OrderByDescending(e => e.Id).FirstOrDefault().FinancedPersonBasicPart.Entity.Name ?? " " +
                    collection.OrderByDescending(e => e.Id).FirstOrDefault().FinancedPersonBasicPart.Entity.Uic ?? "",
                    ModificationData = context.GroupModifications.Where(t => (int)t.State != 5 && (int)t.LotType == 5 && t.UserId == userContext.UserId && collection.Select(c => c.LotId).Contains(t.LotId))
                });

            // Built as a query and used as a subquery, like the financed person ids.
            var financedOrgLotIds = context.FinancedOrganizationLotUsers
                .Where(e => e.UserId == userContext.UserId)
                .Select(e => e.LotId); ;

            // Same shape as the financed person query, with group modifications restricted to
            // LotType code 3.
            var finOrgLots = context.Set<FinancedOrganizationCommit>()
                .Where(e => (e.State == CommitState.Draft || e.State == CommitState.Declined || e.State == CommitState.Review || e.State == CommitState.Approved))
                .Where(e => financedOrgLotIds.Contains(e.LotId))
                .GroupBy(e => e.LotId, (lotId, collection) => new LotDto
                {
                    LotId = lotId,
                    Type = LotType.FinancedOrganization,
                    CommitId = collection.OrderByDescending(e => e.Id).FirstOrDefault().Id,
                    CommitState = collection.OrderByDescending(e => e.Id).FirstOrDefault().State,
                    Name = collection.OrderByDescending(e => e.Id).FirstOrDefault().FinancedOrganizationBasicPart.Entity.Name ?? " " +
                    collection.OrderByDescending(e => e.Id).FirstOrDefault().FinancedOrganizationBasicPart.Entity.Uic ?? "",
                    ModificationData = context.GroupModifications.Where(t => (int)t.State != 5 && (int)t.LotType == 3 && t.UserId == userContext.UserId && collection.Select(c => c.LotId).Contains(t.LotId))
                });

            // Lot ids linked to the current user in the financing organization lot-user table.
            var financingOrgLotIds = context.FinancingOrganizationLotUsers
                .Where(e => e.UserId == userContext.UserId)
                .Select(e => e.LotId);

            // Same shape again, with group modifications restricted to LotType code 2.
            var finanvingOrgLots = context.Set<FinancingOrganizationCommit>()
                .Where(e => (e.State == CommitState.Draft || e.State == CommitState.Declined || e.State == CommitState.Review || e.State == CommitState.Approved))
                .Where(e => financingOrgLotIds.Contains(e.LotId))
                .GroupBy(e => e.LotId, (lotId, collection) => new LotDto
                {
                    LotId = lotId,
                    Type = LotType.FinancingOrganization,
                    CommitId = collection.OrderByDescending(e => e.Id).FirstOrDefault().Id,
                    CommitState = collection.OrderByDescending(e => e.Id).FirstOrDefault().State,
                    Name = collection.OrderByDescending(e => e.Id).FirstOrDefault().FinancingOrganizationBasicPart.Entity.Name ?? " " +
                    collection.OrderByDescending(e => e.Id).FirstOrDefault().FinancingOrganizationBasicPart.Entity.Uic ?? "",
                    ModificationData = context.GroupModifications.Where(t => (int)t.State != 5 && (int)t.LotType == 2 && t.UserId == userContext.UserId && collection.Select(c => c.LotId).Contains(t.LotId))
                });

            // Lot ids linked to the current user in the scientist lot-user table.
            var scientistLotIds = context.ScientistLotUsers
                .Where(e => e.UserId == userContext.UserId)
                .Select(e => e.LotId);

            // Same shape again, with group modifications restricted to LotType code 6.
            var scientistLots = context.Set<ScientistCommit>()
                .Where(e => (e.State == CommitState.Draft || e.State == CommitState.Declined || e.State == CommitState.Review || e.State == CommitState.Approved))
                .Where(e => scientistLotIds.Contains(e.LotId))
                .GroupBy(e => e.LotId, (lotId, collection) => new LotDto
                {
                    LotId = lotId,
                    Type = LotType.Scientist,
                    CommitId = collection.OrderByDescending(e => e.Id).FirstOrDefault().Id,
                    CommitState = collection.OrderByDescending(e => e.Id).FirstOrDefault().State,
                    Name = collection.OrderByDescending(e => e.Id).FirstOrDefault().ScientistBasicPart.Entity.Name ?? " " +
                    collection.OrderByDescending(e => e.Id).FirstOrDefault().ScientistBasicPart.Entity.Uic ?? "",
                    ModificationData = context.GroupModifications.Where(t => (int)t.State != 5 && (int)t.LotType == 6 && t.UserId == userContext.UserId && collection.Select(c => c.LotId).Contains(t.LotId))
                });

            // Complex lots use the base lot ids from LotUserService instead of a per-type lot-user
            // table.
            var complexLotIds = lotUserService.GetAuthorizedBaseLotIds(typeof(ComplexLot));

            // The name has no Uic fallback here; a null entity name becomes a single space. Group
            // modifications are restricted to LotType code 4.
            var complexLots = context.Set<ComplexCommit>()
                .Where(e => (e.State == CommitState.Draft || e.State == CommitState.Declined || e.State == CommitState.Review || e.State == CommitState.Approved))
                .Where(e => complexLotIds.Contains(e.LotId))
                .GroupBy(e => e.LotId, (lotId, collection) => new LotDto
                {
                    LotId = lotId,
                    Type = LotType.Complex,
                    CommitId = collection.OrderByDescending(e => e.Id).FirstOrDefault().Id,
                    CommitState = collection.OrderByDescending(e => e.Id).FirstOrDefault().State,
                    Name = collection.OrderByDescending(e => e.Id).FirstOrDefault().ComplexBasicPart.Entity.Name ?? " ",
                    ModificationData = context.GroupModifications.Where(t => (int)t.State != 5 && (int)t.LotType == 4 && t.UserId == userContext.UserId && collection.Select(c => c.LotId).Contains(t.LotId))
                });

            // The deferred queries run against the database one by one as each AddRange enumerates
            // them.
            var commits = new List<LotDto>();
            // Organization lots come first, in the tree order with DeepLevel set; the other types
            // follow in fixed order without DeepLevel being assigned.
            commits.AddRange(newcommits);
            commits.AddRange(financedPersonLots);
            commits.AddRange(finOrgLots);
            commits.AddRange(finanvingOrgLots);
            commits.AddRange(scientistLots);
            commits.AddRange(complexLots);

            // The list is fully materialized, so no database query runs after this method returns.
            return commits;
        }
    }
}
