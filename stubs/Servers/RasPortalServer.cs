// Stands in for the RAS register's public portal interface (an outside system) as the back end
// calls it: the filtered public search of scientists and the public preview of one person, over
// the same ras database as the RAS stand-in.
using System.Collections.Generic;
using System.Linq;

namespace Servers
{
    internal sealed class RasPortalServer : HttpStandIn
    {
        private readonly RasStore store;

        public RasPortalServer(RasStore store)
        {
            this.store = store;
            Map("POST", "api/reg/Public/Rnd/Search/Filtered", Search);
            Map("GET", "api/reg/Public/Rnd/PersonPreview/{id:int}", Preview);
        }

        protected override string Name
        {
            get { return "ras-portal"; }
        }

        /// <summary>
        /// The main register's ScientistFilterDto as posted.
        /// </summary>
        private class ScientistFilter
        {
            public int Offset { get; set; }
            public int Limit { get; set; }
            public string ScientistName { get; set; }
            public string Uic { get; set; }
            public string ScientistKeywords { get; set; }
            public int? OrganizationLotId { get; set; }
            public int? ResearchAreaId { get; set; }
            public int? LotNumber { get; set; }
            public string FirstLetter { get; set; }
            public int? GenderId { get; set; }
            public int? AcademicTitleId { get; set; }
            public int? AcademicRankId { get; set; }
            public bool ShowInactive { get; set; }
            public int? AgeFrom { get; set; }
            public int? AgeTo { get; set; }
            public bool SearchInOccupiedAcademicTitle { get; set; }
            public int? AcademicRankTypeId { get; set; }
            public int? AcademicDegreeTypeId { get; set; }
            public List<int?> OrganizationLotIds { get; set; }
        }

        /// <summary>
        /// Answers {TotalCount, Result} with the page of persons matching every given filter, by
        /// name. The main register's positions ("academic titles") are the positions here and its
        /// ranks are the scientific degrees, so AcademicTitleId and AcademicRankTypeId both pick a
        /// position type, AcademicRankId and AcademicDegreeTypeId a degree type. As in the main
        /// register, a position filter with an organisation or type looks at current positions
        /// unless SearchInOccupiedAcademicTitle is set, and ShowInactive shows only inactive persons.
        /// </summary>
        private Reply Search(Call call)
        {
            var filter = call.Json<ScientistFilter>() ?? new ScientistFilter();
            var query = new RasStore.PersonQuery();

            var words = (filter.ScientistName ?? "").Split((char[])null, System.StringSplitOptions.RemoveEmptyEntries);
            for (var i = 0; i < words.Length; i++)
            {
                var name = "word" + i;
                query.Add($"(strpos(lower(p.name), lower(@{name})) > 0 or strpos(lower(coalesce(p.namealt, '')), lower(@{name})) > 0)",
                    new Dictionary<string, object> { { name, words[i] } });
            }
            if (!string.IsNullOrWhiteSpace(filter.Uic))
            {
                query.Add("strpos(coalesce(p.uin, ''), @uic) > 0", new { uic = filter.Uic.Trim() });
            }
            if (!string.IsNullOrWhiteSpace(filter.ScientistKeywords))
            {
                query.Add("(strpos(lower(coalesce(p.keywords, '')), lower(@keywords)) > 0 or strpos(lower(coalesce(p.keywordsalt, '')), lower(@keywords)) > 0)",
                    new { keywords = filter.ScientistKeywords.Trim() });
            }
            if (filter.LotNumber.HasValue)
            {
                query.Add("p.lotnumber = @lotNumber", new { lotNumber = filter.LotNumber.Value });
            }
            if (!string.IsNullOrEmpty(filter.FirstLetter))
            {
                query.Add("left(lower(p.name), length(@firstLetter)) = lower(@firstLetter)", new { firstLetter = filter.FirstLetter });
            }
            if (filter.GenderId.HasValue)
            {
                query.Add("p.genderid = @genderId", new { genderId = filter.GenderId.Value });
            }
            if (filter.AgeFrom.HasValue)
            {
                query.Add("p.birthdate <= current_date - make_interval(years => @ageFrom)", new { ageFrom = filter.AgeFrom.Value });
            }
            if (filter.AgeTo.HasValue)
            {
                query.Add("p.birthdate >= current_date - make_interval(years => @ageTo)", new { ageTo = filter.AgeTo.Value });
            }

            var positionConditions = new List<string>();
            var positionTypes = new[] { filter.AcademicTitleId, filter.AcademicRankTypeId }.Where(t => t.HasValue).Select(t => t.Value).Distinct().ToArray();
            if (positionTypes.Length > 0)
            {
                positionConditions.Add("r.academicranktypeid = all(@positionTypes)");
            }
            if (filter.OrganizationLotId.HasValue)
            {
                positionConditions.Add("(r.institutionid = @organizationLotId or coalesce(r.institutionbyparentid, i.parentid) = @organizationLotId)");
            }
            var organizationLotIds = (filter.OrganizationLotIds ?? new List<int?>()).Where(o => o.HasValue).Select(o => o.Value).ToArray();
            if (organizationLotIds.Length > 0)
            {
                positionConditions.Add("(r.institutionid = any(@organizationLotIds) or coalesce(r.institutionbyparentid, i.parentid) = any(@organizationLotIds))");
            }
            if (positionConditions.Count > 0)
            {
                if (!filter.SearchInOccupiedAcademicTitle) positionConditions.Add("r.iscurrent");
                query.Add("exists (select 1 from " + RasStore.Parts("academicrank", "r") + " left join institution i on i.id = r.institutionid where rp.commitid = p.commitid and "
                    + string.Join(" and ", positionConditions) + ")",
                    new { positionTypes, organizationLotId = filter.OrganizationLotId, organizationLotIds });
            }
            if (filter.ResearchAreaId.HasValue)
            {
                query.Add("exists (select 1 from " + RasStore.Parts("academicrank", "r") + " where rp.commitid = p.commitid and r.researchareaid = @researchAreaId)",
                    new { researchAreaId = filter.ResearchAreaId.Value });
            }
            var degreeTypes = new[] { filter.AcademicRankId, filter.AcademicDegreeTypeId }.Where(t => t.HasValue).Select(t => t.Value).Distinct().ToArray();
            if (degreeTypes.Length > 0)
            {
                query.Add("exists (select 1 from " + RasStore.Parts("academicdegree", "d") + " where dp.commitid = p.commitid and d.academicdegreetypeid = all(@degreeTypes))",
                    new { degreeTypes });
            }
            query.Add("p.isactive = @isActive", new { isActive = !filter.ShowInactive });

            using (var connection = store.Open())
            {
                int totalCount;
                var persons = store.FindPersons(connection, query, System.Math.Max(filter.Offset, 0), filter.Limit > 0 ? filter.Limit : (int?)null, out totalCount);
                return Reply.Json(new { TotalCount = totalCount, Result = store.PortalItems(connection, persons) });
            }
        }

        /// <summary>
        /// The public preview of the person with this lot id, or 404.
        /// </summary>
        private Reply Preview(Call call)
        {
            using (var connection = store.Open())
            {
                var person = store.GetPerson(connection, "id", call.Int("id").Value);
                if (person == null) return Reply.NotFound();
                return Reply.Json(store.PortalItems(connection, new List<RasStore.PersonRow> { person }).Single());
            }
        }
    }
}
