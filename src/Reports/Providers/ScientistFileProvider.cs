using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using LanriZa.Infrastructure.Configuration;
using LanriZa.Reports.Dtos;
using Npgsql;

namespace LanriZa.Reports.Providers
{
    /// <summary>
    /// The preview export's rows, from the RAS register: one per current position of a scientist of
    /// the research register, with the position's organisation, academic rank, research area and
    /// professional direction, the science specialties of the scientist's degrees and the scientist's
    /// lot id, by organisation and name.
    /// </summary>
    public class ScientistFileProvider
    {
        public IEnumerable<ScientistPreviewFacultyExportDto> ExportPreview()
        {
            using (IDbConnection connection = new NpgsqlConnection(ConfigurationProvider.Configuration.RegisterDissertationsConnectionString))
            {
                return connection.Query<ScientistPreviewFacultyExportDto>(@"select i.name as Organization,
                            p.name as ScientistName,
                            art.name as Title,
                            nullif(concat_ws(' ', pa.code, pa.name), '') as Scientific_Area,
                            nullif(concat_ws(' ', ra.code, ra.name), '') as Scientific_Direction,
                            (select string_agg(distinct ad.sciencespecialty, '; ')
                                from academicdegreepart adp
                                join academicdegree ad on ad.id = adp.entityid
                                where adp.commitid = rc.id and (adp.state = 3 or adp.state = 4)) as Specialty,
                            rc.lotid as ScientistId
                        from rascommit rc
                        join personpart pp on pp.id = rc.id and (pp.state = 3 or pp.state = 4)
                        join person p on p.id = pp.entityid and p.isrnd = true
                        join academicrankpart arp on arp.commitid = rc.id and (arp.state = 3 or arp.state = 4)
                        join academicrank ar on ar.id = arp.entityid and ar.isrnd = true and ar.iscurrent = true
                        join institution i on i.id = ar.institutionid and (i.state = 3 or i.state = 4)
                        left join academicranktype art on art.id = ar.academicranktypeid
                        left join researcharea ra on ra.id = ar.researchareaid
                        left join researcharea pa on pa.id = ra.parentid
                        where (rc.state = 3 or rc.state = 4)
                        order by i.name, p.name").ToList();
            }
        }
    }
}
