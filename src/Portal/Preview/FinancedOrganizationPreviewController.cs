/*
 * Builds the public preview of a financed organization lot by reading its actual commit directly
 * with Dapper, without a portal service or workflow entry. One multi-mapped query joins the
 * commit, lot, basic data, the correspondence address with its nomenclatures, and the other data
 * into a single preview. Separate queries then load managers and financings, and a last query
 * attaches research areas to each financing through an id lookup. All queries share one connection
 * to the main database and filter on the commit id that PublicLotService reports as actual for the
 * lot.
 */
using System.Collections.Generic;
using SqlConnection = SqlClient.SqlConnection;
using System.Linq;
using System.Web.Http;
using AbInfrastructure.Register;
using Dapper;
using LanriZa.FinancedOrganizationModule.Models;
using LanriZa.FinancedOrganizationModule.Models.Parts;
using LanriZa.Infrastructure.Configuration;
using LanriZa.Lots.FinancedOrganizationModule.Models.Parts;
using LanriZa.Nomenclatures.Models;
using LanriZa.Portal.Preview.Models;
using LanriZa.Portal.Preview.Services;
using LanriZa.Portal.PublicSearch;
using InformationState = AbInfrastructure.Register.PartState;

namespace LanriZa.Portal.Preview
{
    [RoutePrefix("api/Public/FinancedOrganizationPreview")]
    public class FinancedOrganizationPreviewController : ApiController
    {
        private readonly PublicLotService publicLotService;

        public FinancedOrganizationPreviewController(PublicLotService publicLotService)
        {
            this.publicLotService = publicLotService;
        }

        [HttpGet]
        [Route("{lotId}")]
        public FinancedOrganizationPreview GetPreview(int lotId)
        {
            // The lot id is used only here; every query below filters on this commit id instead.
            var actualCommitId =
                publicLotService.GetActualCommit(lotId, typeof(FinancedOrganizationCommit));

            // Part rows share the commit's Id (oc.Id = part.Id), and correspondence and other
            // parts marked Deleted are dropped in the join condition. Because every join is a left
            // join, a commit without those parts still yields one row, with nulls for the missing
            // entities. Table names come from nameof, so renaming an entity class also renames its
            // table in this query.
            var sql =
                $@"select * from {nameof(FinancedOrganizationCommit)} oc
                left join {nameof(FinancedOrganizationLot)} ol on oc.LotId = ol.Id
                left join {nameof(FinancedOrganizationBasicPart)} obp on oc.Id = obp.Id
                left join {nameof(FinancedOrganizationBasic)} ob on obp.EntityId = ob.Id
                left join {nameof(FinancedOrganizationCorrespondencePart)} cp on oc.Id = cp.Id and cp.State <> {(int)InformationState.Deleted}
                left join {nameof(FinancedOrganizationCorrespondence)} c on cp.EntityId = c.Id
                left join {nameof(Country)} cc on c.CountryId = cc.Id
                left join {nameof(District)} cd on c.DistrictId = cd.Id
                left join {nameof(Municipality)} cm on c.MunicipalityId = cm.Id
                left join {nameof(Settlement)} cs on c.SettlementId = cs.Id
                left join {nameof(FinancedOrganizationOtherPart)} op on oc.Id = op.Id and op.State <> {(int)InformationState.Deleted}
                left join {nameof(FinancedOrganizationOther)} o on op.EntityId = o.Id
                where oc.Id = {actualCommitId}";

            using (var connection = new
                SqlConnection(ConfigurationProvider.Configuration.MainDbConnectionString))
            {
                // The type array must follow the select's join order exactly: Dapper splits each
                // row into these twelve objects at the default Id columns, and the objects[i]
                // reads below depend on that position. Single throws if the commit id matches no
                // row or if the joins return more than one.
                var preview =
                    connection.Query<FinancedOrganizationPreview>(sql,
                        new[]
                        {
                            typeof(FinancedOrganizationCommit), typeof(FinancedOrganizationLot),
                            typeof(FinancedOrganizationBasicPart), typeof(FinancedOrganizationBasic),
                            typeof(FinancedOrganizationCorrespondencePart), typeof(FinancedOrganizationCorrespondence),
                            typeof(Country), typeof(District), typeof(Municipality), typeof(Settlement),
                            typeof(FinancedOrganizationOtherPart), typeof(FinancedOrganizationOther)
                        },
                        objects =>
                        {
                            // Indexes 0, 2, 4 and 10 hold the commit and part rows; they are
                            // needed only to keep the split aligned and are not read.
                            var lot = objects[1] as FinancedOrganizationLot;
                            var financedOrganizationBasic = objects[3] as FinancedOrganizationBasic;
                            var financedOrganizationCorrespondence = objects[5] as FinancedOrganizationCorrespondence;
                            var country = objects[6] as Country;
                            var district = objects[7] as District;
                            var municipality = objects[8] as Municipality;
                            var settlement = objects[9] as Settlement;
                            var financedOrganizationOther = objects[11] as FinancedOrganizationOther;

                            // lot.Number is read without a null check, so this expects the left
                            // join to have found a lot row for the commit.
                            var organizationPreview = new FinancedOrganizationPreview
                            {
                                FinancedOrganizationLotNumber = lot.Number,
                                FinancedOrganizationBasic = financedOrganizationBasic
                            };
                            // Address nomenclatures are attached only when a correspondence row
                            // exists; otherwise the preview's correspondence stays null.
                            if (financedOrganizationCorrespondence != null)
                            {
                                financedOrganizationCorrespondence.Country = country;
                                financedOrganizationCorrespondence.District = district;
                                financedOrganizationCorrespondence.Municipality = municipality;
                                financedOrganizationCorrespondence.Settlement = settlement;
                            }

                            organizationPreview.FinancedOrganizationCorrespondence = financedOrganizationCorrespondence;
                            organizationPreview.FinancedOrganizationOther = financedOrganizationOther;
                            return organizationPreview;
                        }).Single();

                // Managers and financings can have several rows per commit, so they are loaded
                // separately; joining them into the main query would multiply its rows and make
                // Single throw.
                var sqlManager =
                    $@"select * from {nameof(FinancedOrganizationManagerPart)} mp
                   join {nameof(FinancedOrganizationManager)} m on mp.EntityId = m.Id
                   where commitId = {actualCommitId} and mp.State <> {(int)InformationState.Deleted}";

                var managers = connection.Query<FinancedOrganizationManager>(sqlManager);
                preview.FinancedOrganizationManagers = managers;

                var sqlFinancingPart =
                    $@"select * from {nameof(FinancedOrganizationFinancingPart)} fp
                   join {nameof(FinancedOrganizationFinancing)} f on fp.EntityId = f.Id
                   where commitId = {actualCommitId} and fp.State <> {(int)InformationState.Deleted}";

                var financings = connection.Query<FinancedOrganizationFinancing>(sqlFinancingPart);

                // The lookup holds the same instances as financings, so research areas added
                // through it show up on the financings assigned to the preview. ToDictionary
                // throws if two rows share an Id.
                var financingLookup = financings.ToDictionary(f => f.Id, f => f);
                var financingIds = financings.Select(f => f.Id).ToList();

                // Dapper expands @Ids into one parameter per financing id; with no financings the
                // list is empty and no rows match.
                var sqlFinancingResearchArea = $@"select * from {nameof(FinancedOrganizationFinancingResearchArea)} fra
                   join {nameof(ResearchArea)} ra on fra.ResearchAreaId = ra.Id
                   where fra.FinancedOrganizationFinancingId in @Ids";

                // The returned sequence is discarded; the query runs only so that the callback
                // attaches each research area to its financing.
                connection.Query<FinancedOrganizationFinancingResearchArea, ResearchArea,
                    FinancedOrganizationFinancingResearchArea>(sqlFinancingResearchArea,
                    (financingResearchArea, researchArea) =>
                    {
                        financingResearchArea.ResearchArea = researchArea;
                        // A link row whose financing id is not in the lookup is skipped.
                        if (financingLookup.ContainsKey(financingResearchArea.FinancedOrganizationFinancingId))
                        {
                            var financing = financingLookup[financingResearchArea.FinancedOrganizationFinancingId];
                            // The list is created on the first match, so a financing with no
                            // research areas keeps a null collection rather than an empty one.
                            if (financing.FinancedOrganizationFinancingResearchAreas == null)
                            {
                                financing.FinancedOrganizationFinancingResearchAreas = new List<FinancedOrganizationFinancingResearchArea>();
                            }
                            financing.FinancedOrganizationFinancingResearchAreas.Add(financingResearchArea);
                        }

                        return financingResearchArea;
                    }, new { Ids = financingIds });

                // Assigned after the research-area query, so each financing already carries its
                // research areas.
                preview.FinancedOrganizationFinancing = financings;

                return preview;
            }
        }
    }
}
