/*
 * Serves research area nomenclature over Web API. The overridden Get builds one filter from
 * optional query parameters: text, parent presence, and accreditation under an organization lot
 * found by following lot links across organization commits. It then always keeps active areas,
 * orders them by Id and optionally pages them. GetByCode returns the single area whose Code
 * matches.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Linq.Expressions;
using System.Web.Http;
using AbInfrastructure.EntityData.Nomenclature;
using LanriZa;
using LanriZa.Infrastructure;
using LanriZa.Infrastructure.Linq;
using LanriZa.Lots;
using LanriZa.Nomenclatures;
using LanriZa.Nomenclatures.Models;
using LanriZa.OrganizationModule.Models;
using LanriZa.Services;
using OrganizationState = AbInfrastructure.Register.CommitState;

namespace LanriZa
{
    [RoutePrefix("api/Nomenclature/ResearchArea")]
    public class ResearchAreaController : NomenclatureController<ResearchArea>
    {
        /// <summary>
        /// Same context passed to the base, kept here to query organization commits directly.
        /// </summary>
        private RisDbContext risDbContext;
        public ResearchAreaController(RisDbContext context, IViewOrderService<ResearchArea> viewOrderService) : base(context, viewOrderService)
        {
            risDbContext = context;
        }
        public override IHttpActionResult Get(string textFilter = null, int? limit = null, int? offset = null,
                                       bool getOnlyChilds = false, int? organizationLotId = null, int? level = null, int? parentId = null, string alias = null, bool excludeAlias = false,
                                       NSIQualificationType? nsiQualificationType = null, int? groupModificationId = null)
        {
            // Starts as always-true so each optional filter can be ANDed on; with no arguments
            // only the IsActive check below applies.
            Expression<Func<ResearchArea, bool>> predicate = PredicateBuilder.True<ResearchArea>();

            if (!string.IsNullOrWhiteSpace(textFilter))
            {
                ICollection<Expression<Func<ResearchArea, string>>> properties = new List<Expression<Func<ResearchArea, string>>>()
                { e => e.Name, e=> e.Code};

                predicate = predicate.AndOrStringContains(properties, textFilter);
            }
            if (getOnlyChilds)
            {
                // Restricts the result to areas that have a parent.
                predicate = predicate.And(e => e.ParentId != null);
            }
            if (organizationLotId != null)
            {
                // SingleOrDefault gives null when no commit of this lot is in one of the listed
                // states, and throws when more than one is.
                LanriZa.OrganizationModule.OrganizationCommit currentCommit = risDbContext.OrganizationCommits.AsNoTracking().Include(e=>e.OrganizationBasicPart.Entity).Include(e=>e.OrganizationAccreditedResearchAreaParts.Select(s=>s.Entity)).Where(e => (e.State == OrganizationState.Approved2
                            || e.State == OrganizationState.Draft || e.State == OrganizationState.Rejected
                            || e.State == OrganizationState.Revision || e.State == OrganizationState.WorkingDraft
                            || e.State == OrganizationState.WorkingRevision) && e.LotId == organizationLotId).SingleOrDefault();
            
                // While the commit's basic entity points to another lot, it is replaced by that
                // lot's commit. The loop ends at a commit with no OrganizationLotId, or at null
                // when a linked lot has no matching commit.
                while (currentCommit != null && currentCommit.OrganizationBasicPart.Entity.OrganizationLotId.HasValue)
                {
                    currentCommit = risDbContext.OrganizationCommits.AsNoTracking().Include(e => e.OrganizationBasicPart.Entity).Include(e => e.OrganizationAccreditedResearchAreaParts.Select(s => s.Entity)).Where(e => (e.State == OrganizationState.Approved2
                       || e.State == OrganizationState.Draft || e.State == OrganizationState.Rejected
                       || e.State == OrganizationState.Revision || e.State == OrganizationState.WorkingDraft
                       || e.State == OrganizationState.WorkingRevision) && e.LotId == currentCommit.OrganizationBasicPart.Entity.OrganizationLotId).SingleOrDefault();
                }

                // When the chain ended without a commit, no accreditation filter is added and
                // every active area passes.
                if (currentCommit != null)
                {
                    // Only accredited parts whose own entity is active contribute their
                    // ResearchAreaId.
                    IEnumerable<int> reserchAreaIds = currentCommit.OrganizationAccreditedResearchAreaParts.Where(e => e.Entity.IsActive).Select(e => e.Entity.ResearchAreaId);
                    predicate = predicate.And(e => reserchAreaIds.Contains(e.Id));
                }
            }

            predicate = predicate.And(e => e.IsActive == true);
            var q = repository.OrderBy(e => e.Id).Where(predicate);
            // With limit 20 and no offset this is Skip(0).Take(20). An offset without a limit is
            // ignored and the whole set is returned.
            var res = limit != null ? q.Skip(offset != null ? offset.Value : 0).Take(limit.Value).ToList() : q.ToList();
            return Ok(res);
        }

        [HttpGet]
        [Route("getByCode")]
        public IHttpActionResult GetByCode(string code = null)
        {
            // Throws if several areas share the code; Ok carries null when none matches.
            var obj = repository.SingleOrDefault(e => e.Code == code);
            return Ok(obj);
        }
    }

   
}
