/*
 * Defines the application details of a competition: text fields, most paired with an Alt
 * counterpart, plus location, contact and date fields. CompetitionApplicationPart wraps one such
 * entity as a single part of a commit, and its include query loads the four location lookups
 * together with it.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity;
using System.Linq;
using AbInfrastructure.EntityData;
using AbInfrastructure.EntityData.Models;
using AbInfrastructure.Register;

namespace LanriZa.CompetitionModule.Models
{
    public class CompetitionApplication : Entity
    {
        public string Requirement { get; set; }
        public string RequirementAlt { get; set; }
        public string ProjectPassing { get; set; }
        public string ProjectPassingAlt { get; set; }
        public string ResultAnnouncement { get; set; }
        public string ResultAnnouncementAlt { get; set; }
        public string OtherSource { get; set; }
        public string OtherSourceAlt { get; set; }
        public string Criterion { get; set; }
        public string CriterionAlt { get; set; }
        public string Motive { get; set; }
        public string MotiveAlt { get; set; }
        /// <summary>
        /// Each location level is an optional foreign key with its own navigation, so any of them
        /// can be null independently of the others.
        /// </summary>
        public int? CountryId { get; set; }
        [SkipUpdate]
        public Country Country { get; set; }
        public int? DistrictId { get; set; }
        [SkipUpdate]
        public District District { get; set; }
        public int? MunicipalityId { get; set; }
        [SkipUpdate]
        public Municipality Municipality { get; set; }
        public int? SettlementId { get; set; }
        [SkipUpdate]
        public Settlement Settlement { get; set; }
        public string ForeignSettlement { get; set; }
        public string ForeignSettlementAlt { get; set; }
        public bool IsForeign { get; set; }
        public string Address { get; set; }
        public string AddressAlt { get; set; }
        public string PostCode { get; set; }
        public string Phone { get; set; }
        public string Fax { get; set; }
        public string Email { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
    }

    /// <summary>
    /// A SinglePart holds one CompetitionApplication; CompetitionCommit maps it as an optional part
    /// that requires its commit.
    /// </summary>
    public class CompetitionApplicationPart : SinglePart<CompetitionApplication>, IEntityIncludes<CompetitionApplicationPart>
    {
        public IQueryable<CompetitionApplicationPart> GetAggregateRootIncludes(IDbContext context)
        {
            // Eager-loads country, district, municipality and settlement, so a part read through
            // this query has those navigations filled without further loads.
            return context.Set<CompetitionApplicationPart>()
              .AsQueryable()
              .Include(t => t.Entity.Country)
              .Include(t => t.Entity.District)
              .Include(t => t.Entity.Municipality)
              .Include(t => t.Entity.Settlement);
        }
    }
}
