/*
 * Pairs one report table cell value with the name of its column.
 */
using Newtonsoft.Json;

namespace LanriZa.Reports.Dtos
{
    public class ExcelTableTupleReportDto
    {
        public object CellItem { get; set; }

        public string ColumnName { get; set; }
    }
}
