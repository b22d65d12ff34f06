using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using LanriZa.Reports.Dtos;
using OfficeOpenXml;

namespace LanriZa.Reports
{
    public partial class ExcelProcessorReport
    {
        /// <summary>
        /// The publication statistics sheet, laid out as ExportScientist lays out its sheets.
        /// </summary>
        public MemoryStream ExportPublications<T, TResult>(IEnumerable<T> list, params Expression<Func<T, TResult>>[] expr)
        {
            return ExportScientist(list, expr);
        }

        /// <summary>
        /// A sheet laid out as ExportScientist lays it out (headers in row 1, rows from row 3) whose
        /// cells may be computed from the row (a link, a sum, formatted text): each expression gives
        /// its column's header and, evaluated for every row, the cell.
        /// </summary>
        public MemoryStream ExportScientistPreview<T>(IEnumerable<T> list, params Expression<Func<T, ExcelTableTupleReportDto>>[] expr)
        {
            using (var package = new ExcelPackage())
            {
                var worksheet = package.Workbook.Worksheets.Add("GeneratedWorksheet");
                var cells = expr.Select(e => e.Compile()).ToList();
                for (var col = 0; col < expr.Length; col++)
                {
                    worksheet.Cells[1, col + 1].Value = ((MemberInitExpression)expr[col].Body).Bindings.OfType<MemberAssignment>()
                        .Where(b => b.Member.Name == nameof(ExcelTableTupleReportDto.ColumnName))
                        .Select(b => ((ConstantExpression)b.Expression).Value).Single();
                }

                var row = 2;
                foreach (var entity in list)
                {
                    row++;
                    for (var col = 0; col < cells.Count; col++)
                    {
                        worksheet.Cells[row, col + 1].Value = cells[col](entity).CellItem;
                    }
                }

                for (var col = 1; col <= expr.Length; col++)
                {
                    worksheet.Column(col).AutoFit();
                }

                return new MemoryStream(package.GetAsByteArray());
            }
        }

        /// <summary>
        /// Whether a column's cell is computed rather than a member of the row or a constant.
        /// </summary>
        private static bool IsComputed(LambdaExpression expression) =>
            ((MemberInitExpression)expression.Body).Bindings.OfType<MemberAssignment>().Any(b =>
            {
                var value = b.Expression is UnaryExpression unary ? unary.Operand : b.Expression;
                return !(value is MemberExpression) && !(value is ConstantExpression);
            });
    }
}
