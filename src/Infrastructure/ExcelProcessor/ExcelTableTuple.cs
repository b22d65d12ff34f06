/*
 * Holds a single cell value together with its column name.
 */
namespace LanriZa.Infrastructure.ExcelProcessor
{
    public class ExcelTableTuple
    {
        public object CellItem { get; set; }
        public string ColumnName { get; set; }
        public ExcelTableTuple() { }
    }
}
