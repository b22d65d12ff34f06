/*
 * Builds the public preview of a financed person lot from its actual commit with one Dapper
 * multi-mapped query. The query joins the basic data with gender, birthplace and citizenship, the
 * correspondence address with its nomenclatures, the other data and a financing part. The mapping
 * callback wires these into one preview and sets Uic on the basic data to null before it is
 * returned.
 */
using System;
using SqlConnection = SqlClient.SqlConnection;
using System.Linq;
using System.Web.Http;
using Dapper;
using LanriZa.FinancedPersonModule.Models;
using LanriZa.Infrastructure.Configuration;
using LanriZa.Nomenclatures.Models;
using LanriZa.Portal.Preview.Models;
using LanriZa.Portal.PublicSearch;
using LanriZa.ScientistModule;
using InformationState = AbInfrastructure.Register.PartState;

namespace LanriZa.Portal.Preview
{
    [RoutePrefix("api/Public/FinancedPersonPreview")]
    public class FinancedPersonPreviewController : ApiController
    {
        private readonly PublicLotService publicLotService;

        public FinancedPersonPreviewController(PublicLotService publicLotService)
        {
            this.publicLotService = publicLotService;
        }

        [HttpGet]
        [Route("{lotId}")]
        public FinancedPersonPreview GetPreview(int lotId)
        {
            // Every join below filters on this commit id, not on the lot id.
            var actualCommitId = publicLotService.GetActualCommit(lotId, typeof(FinancedPersonCommit));

            // Country is joined three times (birthplace, citizenship, address) and Settlement
            // twice, under separate aliases. Financing is joined here as well, so a commit with
            // two non-deleted financing parts would give two rows and make Single throw.
            // Correspondence, other and financing parts marked Deleted are dropped in their join
            // conditions.
            var sql =
                $@"select * from {nameof(FinancedPersonCommit)} oc
            left join {nameof(FinancedPersonBasicPart)} obp on oc.Id = obp.Id
            left join {nameof(FinancedPersonBasic)} ob on obp.EntityId = ob.Id
            left join {nameof(Gender)} g on ob.GenderId = g.Id
            left join {nameof(Country)} bc on ob.BirthPlaceCountryId = bc.Id
            left join {nameof(Settlement)} bs on ob.BirthPlaceSettlementId = bs.Id
            left join {nameof(Country)} csp on ob.CitizenshipId = csp.Id
            left join {nameof(FinancedPersonCorrespondencePart)} cp on oc.Id = cp.Id and cp.State <> {(int)InformationState.Deleted}
            left join {nameof(FinancedPersonCorrespondence)} c on cp.EntityId = c.Id
            left join {nameof(Country)} cc on c.CountryId = cc.Id
            left join {nameof(District)} cd on c.DistrictId = cd.Id
            left join {nameof(Municipality)} cm on c.MunicipalityId = cm.Id
            left join {nameof(Settlement)} cs on c.SettlementId = cs.Id
            left join {nameof(FinancedPersonOtherPart)} op on oc.Id = op.Id and op.State <> {(int)InformationState.Deleted}
            left join {nameof(FinancedPersonOther)} o on op.EntityId = o.Id
            left join {nameof(FinancedPersonFinancingPart)} fip on oc.Id = fip.Id and fip.State <> {(int)InformationState.Deleted}
            left join {nameof(FinancedPersonFinancing)} fi on fip.EntityId = fi.Id
            where oc.Id = {actualCommitId}";

            using (var connection = new
                SqlConnection(ConfigurationProvider.Configuration.MainDbConnectionString))
            {
                // The seventeen types follow the join order of the select. Dapper splits each row
                // at the Id columns, so objects[i] is positional, and the repeated Country and
                // Settlement types are told apart only by index.
                var preview = connection.Query<FinancedPersonPreview>(sql,
                    new[]
                    {
                        typeof(FinancedPersonCommit), typeof(FinancedPersonBasicPart), typeof(FinancedPersonBasic),
                        typeof(Gender), typeof(Country), typeof(Settlement), typeof(Country),
                        typeof(FinancedPersonCorrespondencePart), typeof(FinancedPersonCorrespondence),
                        typeof(Country), typeof(District), typeof(Municipality), typeof(Settlement),
                        typeof(FinancedPersonOtherPart), typeof(FinancedPersonOther),
                        typeof(FinancedPersonFinancingPart), typeof(FinancedPersonFinancing)
                    },
                    objects =>
                    {
                        // Indexes 0, 1, 7, 13 and 15 (commit and part rows) are skipped. For
                        // example, objects[4] is the country from the bc birthplace join and
                        // objects[6] the country from the csp citizenship join.
                        var financedPersonBasic = objects[2] as FinancedPersonBasic;
                        var gender = objects[3] as Gender;
                        var birthPlaceCountry = objects[4] as Country;
                        var birthPlaceSettlement = objects[5] as Settlement;
                        var citizenshipCountry = objects[6] as Country;
                        var financedPersonCorrespondence = objects[8] as FinancedPersonCorrespondence;
                        var country = objects[9] as Country;
                        var district = objects[10] as District;
                        var municipality = objects[11] as Municipality;
                        var settlement = objects[12] as Settlement;
                        var financedPersonOther = objects[14] as FinancedPersonOther;
                        var financedPersonFinancing = objects[16] as FinancedPersonFinancing;

                        var personPreview = new Models.FinancedPersonPreview();
                        if (financedPersonBasic != null)
                        {
                            // Uic is cleared on the mapped entity, so this public endpoint does
                            // not return it.
                            financedPersonBasic.Uic = null;
                            financedPersonBasic.Gender = gender;
                            financedPersonBasic.BirthPlaceCountry = birthPlaceCountry;
                            financedPersonBasic.BirthPlaceSettlement = birthPlaceSettlement;
                            financedPersonBasic.Citizenship = citizenshipCountry;
                        }
                        personPreview.FinancedPersonBasic = financedPersonBasic;
                        // Address nomenclatures are attached only when a correspondence row
                        // exists; otherwise the preview's correspondence stays null.
                        if (financedPersonCorrespondence != null)
                        {
                            financedPersonCorrespondence.Country = country;
                            financedPersonCorrespondence.District = district;
                            financedPersonCorrespondence.Municipality = municipality;
                            financedPersonCorrespondence.Settlement = settlement;
                        }

                        personPreview.FinancedPersonCorrespondence = financedPersonCorrespondence;
                        personPreview.FinancedPersonOther = financedPersonOther;
                        personPreview.FinancedPersonFinancing = financedPersonFinancing;
                        return personPreview;
                    }
                ).Single();
                return preview;
            }
        }
    }
}
