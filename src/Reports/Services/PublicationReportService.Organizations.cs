using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using LanriZa.Infrastructure.Configuration;
using LanriZa.Reports.Dtos;
using LanriZa.Reports.Enums;
using Npgsql;
using OrganizationPublicationReportDto = LanriZa.Reports.Controllers.PublicationReportDto;

namespace LanriZa.Reports.Services
{
    /// <summary>
    /// The statistics exports by organisation: publications with their Scopus and Web of Science
    /// figures, and the scientist report of every organisation.
    /// </summary>
    public partial class PublicationReportService
    {
        private static readonly string[] Quartiles = { "Median", "Q1", "Q2", "Q3", "Q4" };

        private static readonly string[] WosIndexes = { "AIS", "AIH", "ESCI", "CCR", "SCIE", "SSCI", "AHCI" };

        private readonly RisDbContext context;
        private readonly ScientistReportService scientistReportService;

        public PublicationReportService(RisDbContext context, ScientistReportService scientistReportService)
        {
            this.context = context;
            this.scientistReportService = scientistReportService;
        }

        /// <summary>
        /// One row per organisation (an institution in state 3 or 4) with the scientists of the
        /// research register holding a current position there and their current publications: how
        /// many are indexed in Scopus, by the journal's SJR and SNIP quartile, and in Web of Science,
        /// by index. By organisation name.
        /// </summary>
        public ICollection<OrganizationPublicationReportDto> GetPublicationReport()
        {
            var counts = Quartiles.SelectMany(q => new[]
                {
                    $"count(distinct pb.id) filter (where pb.isscopus and pb.scopussjr = '{q}') as PublicationScopusSjr{q}Count",
                    $"count(distinct pb.id) filter (where pb.isscopus and pb.scopussnip = '{q}') as PublicationScopusSNIP{q}Count"
                })
                .Concat(WosIndexes.Select(index => $"count(distinct pb.id) filter (where pb.iswos and pb.wosindex = '{index}') as PublicationWos{index}"));

            using (IDbConnection connection = new NpgsqlConnection(ConfigurationProvider.Configuration.RegisterDissertationsConnectionString))
            {
                return connection.Query<OrganizationPublicationReportDto>($@"select i.id as OrganizationLotId,
                            i.name as OrganizationName,
                            count(distinct rc.lotid) as ScientistCount,
                            count(distinct pb.id) as PublicationCount,
                            count(distinct pb.id) filter (where pb.isscopus) as PublicationScopusCount,
                            count(distinct pb.id) filter (where pb.iswos) as PublicationWosCount,
                            {string.Join(",\n", counts)}
                        from institution i
                        join academicrank ar on ar.institutionid = i.id and ar.isrnd = true and ar.iscurrent = true
                        join academicrankpart arp on arp.entityid = ar.id and (arp.state = 3 or arp.state = 4)
                        join rascommit rc on rc.id = arp.commitid and (rc.state = 3 or rc.state = 4)
                        join personpart pp on pp.id = rc.id and (pp.state = 3 or pp.state = 4)
                        join person p on p.id = pp.entityid and p.isrnd = true
                        left join publicationpart pbp on pbp.commitid = rc.id and (pbp.state = 3 or pbp.state = 4)
                        left join publication pb on pb.id = pbp.entityid
                        where (i.state = 3 or i.state = 4)
                        group by i.id, i.name
                        order by i.name").ToList();
            }
        }

        /// <summary>
        /// The scientist report of every active organisation, by name.
        /// </summary>
        public ICollection<ScientistReportDto> GetScientistReport()
        {
            return scientistReportService.GetScientistReport(context,
                new ScientistReportFilterDto { ScientistReportOrderEnum = ScientistReportOrderEnum.OrganizationName });
        }
    }
}
