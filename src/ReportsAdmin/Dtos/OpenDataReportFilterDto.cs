/*
 * Holds the optional report filters and turns them into extra SQL conditions that are appended to
 * the report query's where clause. Each filter that is set adds one clause starting with " and ".
 * The clauses refer to the query's oc and ob aliases, so those aliases must stay in step with
 * OpenDataReportService.
 */
using LanriZa.Lots.OrganizationModule.Enums;

namespace LanriZa.ReportsAdmin.Dtos
{
    public class OpenDataReportFilterDto
    {
        public int? OrganizationLotId { get; set; }
        public int? OrganizationTypeId { get; set; }
        public OrganizationStructureType? OrganizationStructureType { get; set; }
        public string OrganizationUic { get; set; }

        public string GetExpression()
        {
            string expression = "";
            if (OrganizationLotId.HasValue)
            {
                expression += $" and oc.LotId = {OrganizationLotId}";
            }

            if (OrganizationTypeId.HasValue)
            {
                expression += $" and ob.OrganizationTypeId = {OrganizationTypeId}";
            }

            if (!string.IsNullOrWhiteSpace(OrganizationUic))
            {
                expression += " and ob.Uic like '%' + @OrganizationUic + '%'";
            }

            if (OrganizationStructureType.HasValue)
            {
                switch (OrganizationStructureType.Value)
                {
                    case Lots.OrganizationModule.Enums.OrganizationStructureType.Main:
                        expression += @" and ob.OrganizationLotId is null";
                        break;
                    case Lots.OrganizationModule.Enums.OrganizationStructureType.Child:
                        expression += @" and ob.OrganizationLotId is not null";
                        break;
                }
            }
            return expression;
        }
    }
}
