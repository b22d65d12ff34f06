/*
 * Builds the open-data organization report from the main database with one Dapper query and turns
 * the resulting rows into a UTF-8 CSV stream. GetOpenDataReport joins a fixed select with the
 * filter's extra conditions and binds only the UIC as a parameter. OpenDataCsvExport then writes a
 * fixed header row and one line per row, passing each text cell through StringToCSVCell.
 */
using System;
using System.Collections.Generic;
using SqlConnection = SqlClient.SqlConnection;
using System.IO;
using System.Linq;
using System.Text;
using Dapper;
using LanriZa.Infrastructure.Configuration;
using LanriZa.Lots.OrganizationModule.Enums;
using LanriZa.ReportsAdmin.Dtos;

namespace LanriZa.ReportsAdmin.Services
{
    public class OpenDataReportService
    {
        public ICollection<OpenDataReportDto> GetOpenDataReport(OpenDataReportFilterDto filter)
        {
            using (var connection = new SqlConnection(ConfigurationProvider.Configuration.MainDbConnectionString))
            {
                var expression = filter.GetExpression();
                // Structure and the two name columns depend on ob.organizationlotid. A main
                // organization shows its own name as the main name and an empty organization name.
                // A child shows its parent's name as the main name and its own name as the
                // organization name. The mainoc join looks for a commit of the parent's own
                // parent, so requiring mainoc.id to be null drops organizations two or more levels
                // below a main one. A part shares its commit's id, hence joins such as obp.id =
                // oc.id.
                var query = $@"select 
											ol.number as LotNumber,
											ot.name as Type,
											cast(case when ob.organizationlotid is null then 'Основна' else 'Подчинена' end as nvarchar(max)) as Structure,
											cast(case when ob.organizationlotid is null then ob.name else parentob.name end as nvarchar(max)) as MainOrganizationName,
											cast(case when ob.organizationlotid is not null then ob.name else '' end as nvarchar(max)) as OrganizationName,
											ob.Uic as Uic,
											concat(oce.Address, ' ', sett.name) as Address,
											oce.WebPageUrl as Website
											from OrganizationCommit as oc
											join OrganizationBasicPart as obp on obp.id = oc.id
											join OrganizationBasic as ob on ob.id = obp.entityid
											join OrganizationLot as ol on ol.id = oc.lotId
											left join OrganizationType as ot on ot.id = ob.organizationtypeid
											left join OrganizationCorrespondencePart as ocp on ocp.id = oc.id
											left join OrganizationCorrespondence as oce on oce.id = ocp.entityid
											left join Settlement as sett on sett.id = oce.settlementid
											left join OrganizationCommit as parentoc on ob.organizationLotId = parentoc.lotId and (parentoc.State = 1 or parentoc.State = 3 or parentoc.State = 4 or parentoc.State = 7 or parentoc.State = 8 or parentoc.State = 9)
											left join OrganizationBasicPart as parentobp on parentobp.id = parentoc.id
											left join OrganizationBasic as parentob on parentob.id = parentobp.entityid
											left join OrganizationCommit as mainoc on parentob.organizationLotId = mainoc.lotId and (mainoc.State = 1 or mainoc.State = 3 or mainoc.State = 4 or mainoc.State = 7 or mainoc.State = 8 or mainoc.State = 9)
											where (oc.State = 1 or oc.State = 3 or oc.State = 4 or oc.State = 7 or oc.State = 8 or oc.State = 9) and ob.isactive = 1 and mainoc.id is null {expression}
											order by MainOrganizationName, OrganizationName";
                // @OrganizationUic is always passed, even when the expression does not use it;
                // Dapper maps each column to the DTO property named by its alias.
                return connection.Query<OpenDataReportDto>(query, new { filter.OrganizationUic }).ToList();
            }
        }

        public MemoryStream OpenDataCsvExport(ICollection<OpenDataReportDto> organizations)
        {
            var sb = new StringBuilder();
            sb.AppendLine("\"Номер в РНД\",\"Тип на организация\",\"Тип на структурата\",\"Наименование на основна организация\",\"Наименование на подчинена организация\",\"БУЛСТАТ\",\"Адрес\",\"Интернет страница\"");
            foreach (var  org in organizations)
            {
                // LotNumber is always quoted, while the other cells are quoted only when
                // StringToCSVCell decides so.
                var row = $"\"{org.LotNumber}\",{StringToCSVCell(org.Type)},{StringToCSVCell(org.Structure)},{StringToCSVCell(org.MainOrganizationName)},{StringToCSVCell(org.OrganizationName)},{StringToCSVCell(org.Uic)},{StringToCSVCell(org.Address)},{StringToCSVCell(org.Website)}";
                sb.AppendLine(row);
            }
            // Encoding.UTF8.GetBytes writes no byte-order mark, and the new stream starts at
            // position 0, ready for CopyToAsync.
            return new MemoryStream(Encoding.UTF8.GetBytes(sb.ToString()));
        }

        /// <summary>
        /// Null, empty or whitespace-only text becomes an empty quoted cell. Text containing a
        /// comma, quote, CR or LF is wrapped in quotes with each quote doubled, so a"b becomes
        /// "a""b". Anything else is written unchanged.
        /// </summary>
        private string StringToCSVCell(string str)
        {
            if (!string.IsNullOrWhiteSpace(str))
            {
                if (str.Contains(",") ||
                    str.Contains("\"")
                    || str.Contains("\r")
                    || str.Contains("\n")
                )
                {
                    var stringBuilder = new StringBuilder();
                    stringBuilder.Append("\"");
                    foreach (var ch in str)
                    {
                        stringBuilder.Append(ch);
                        if (ch == '"')
                        {
                            stringBuilder.Append("\"");
                        }
                    }
                    stringBuilder.Append("\"");
                    return stringBuilder.ToString();
                }
                else
                {
                    return str;
                }
            }
            else
            {
                return "\"\"";
            }
        }
    }
}
