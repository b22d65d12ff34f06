/*
 * Builds Excel workbooks in memory with EPPlus and returns them as streams. Export and
 * ExportMultiSheet write a header row plus one row per item. GetHeadersAndMembers splits
 * member-init lambdas into header texts and member accesses, and values are read by reflection.
 * Enums go through the IEnumUtility description and booleans become words, while dates and
 * decimals get number formats. Long columns wrap and the rest are auto-fitted. EvaluationsExport
 * instead fills a template workbook, one sheet per research area, through FillingData.
 */
using OfficeOpenXml;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using AbInfrastructure.EntityData;
using LanriZa.EvaluationModule;
using LanriZa.EvaluationModule.Models;
using LanriZa.Nomenclatures.Models;

namespace LanriZa.Infrastructure.ExcelProcessor
{
    public class ExcelProcessor : IExcelProcessor
    {
        /// <summary>
        /// Used only to turn enum values into display text; the parameterless constructor leaves it
        /// unset.
        /// </summary>
        private readonly IEnumUtility utility;


        public ExcelProcessor()
        {

        }

        public ExcelProcessor(IEnumUtility utility)
        {
            this.utility = utility;
        }

        /// <summary>
        /// Adds one worksheet per entry, in enumeration order, names it by SheetName and fills it
        /// with ConstructSheet. The bytes are copied into a new MemoryStream before the package is
        /// disposed at the end of the using block.
        /// </summary>
        public MemoryStream ExportMultiSheet<TResult>(IEnumerable<ExportExcelMultiSheet<TResult>> exportSheets)
        {

            using (ExcelPackage pck = new ExcelPackage())
            {
                foreach (var exportSheet in exportSheets)
                {
                    var worksheet = pck.Workbook.Worksheets.Add(exportSheet.SheetName);
                    ConstructSheet(worksheet, exportSheet);
                }
                return new MemoryStream(pck.GetAsByteArray());

            }
        }

        /// <summary>
        /// Writes a single sheet: row 1 holds the header texts, and each item gets its own row from
        /// row 2 on, with one column per member access in binding order. For example, two items and
        /// three member bindings fill rows 2–3, columns 1–3.
        /// </summary>
        public MemoryStream Export<T, TResult>(IEnumerable<T> list, params Expression<Func<T, TResult>>[] expr)
        {
            List<string> headers;
            List<MemberExpression> memberExpressions;
            using (ExcelPackage pck = new ExcelPackage())
            {
                GetHeadersAndMembers(out headers, out memberExpressions, expr);

                // Holds one flag per header column and is indexed by counter - 1, so there must be
                // at least as many header bindings as member bindings.
                bool[] isWrapped = new bool[headers.Count];
                var worksheet = pck.Workbook.Worksheets.Add("GeneratedWorksheet");

                var counter = 1;
                var rowCounter = 1;
                //construct header
                foreach (var name in headers)
                {
                    worksheet.Cells[rowCounter, counter].Value = name;
                    counter++;
                }
                //construct rows
                foreach (var item in list)
                {
                    counter = 1;
                    rowCounter++;



                    foreach (var value in memberExpressions)
                    {
                        object cellValue = null;
                        // A member read straight off the lambda parameter, such as e.Name, is
                        // taken from the item itself. A deeper one, such as e.Basic.Name, first
                        // walks to e.Basic.
                        if (value.Expression.Type == typeof(T))
                        {
                            cellValue = item.GetType().GetProperty(value.Member.Name)
                               .GetValue(item, null);
                        }
                        else
                        {

                            // Substring(2) drops the parameter name and its dot, which relies on a
                            // one-letter parameter: "e.Basic.Department" becomes
                            // "Basic.Department".
                            var nestedProperty = GetNestedProperties(item, value.Expression.ToString().Substring(2));
                            if (nestedProperty == null)
                            {
                                cellValue = null;
                            }
                            else
                            {
                                cellValue = nestedProperty.GetType().GetProperty(value.Member.Name).GetValue(nestedProperty, null);
                            }
                        }
                        //set cell value             
                        if (cellValue != null && cellValue.GetType().BaseType == typeof(System.Enum))
                        {
                            // Enum values are written as the text GetDescription returns for them,
                            // not as their numbers.
                            worksheet.Cells[rowCounter, counter].Value = utility.GetDescription(cellValue);
                        }
                        else
                        {
                            worksheet.Cells[rowCounter, counter].Value = cellValue;
                        }

                        var memberType = value.Type;

                        //format cell value
                        if ((memberType == typeof(bool) || memberType == typeof(bool?)) && worksheet.Cells[rowCounter, counter].Value != null)
                        {
                            // The cell still holds the raw boolean here; it is replaced by "Да"
                            // for true and "Не" for false, and a null bool? stays empty.
                            var boolValue = (bool)worksheet.Cells[rowCounter, counter].Value;
                            var strValue = "Не";
                            if (boolValue) strValue = "Да";
                            worksheet.Cells[rowCounter, counter].Value = strValue;
                        }

                        // Dates get dd-mm-yyyy and double or decimal get two decimals; other types
                        // get a null format.
                        worksheet.Cells[rowCounter, counter].Style.Numberformat.Format = GetCellFormatting(memberType);





                        // WrapText column if long
                        if (!isWrapped[counter - 1]
                            && worksheet.Cells[rowCounter, counter].Value != null
                            && worksheet.Cells[rowCounter, counter].Value.ToString().Length > 80)
                        {
                            // The first value longer than 80 characters fixes its column at width
                            // 80 with wrapping. The flag stops this from being redone for later
                            // rows and keeps the column out of AutoFit.
                            worksheet.Column(counter).Width = 80;
                            worksheet.Column(counter).Style.WrapText = true;
                            isWrapped[counter - 1] = true;
                        }

                        counter++;
                    }

                }

                // AutoFit for all columns
                for (var i = 0; i <= headers.Count - 1; i++)
                {
                    // Only unwrapped columns are auto-fitted, so AutoFit does not undo the fixed
                    // width of 80.
                    if (!isWrapped[i])
                    {
                        worksheet.Column(i + 1).AutoFit();
                    }
                }
                return new MemoryStream(pck.GetAsByteArray()); ;
            }
        }


        /// <summary>
        /// The template sheet at Worksheets[1] is the model for every area sheet. Areas are walked
        /// from last to first, so every copy is taken from the still-empty template before area 0
        /// reuses and fills that sheet itself. Added sheets are appended, so areas A, B and C end
        /// up as sheets A, C, B.
        /// </summary>
        public MemoryStream EvaluationsExport(byte[] fileTemplate, IList<EvaluationReport> reports, IList<ResearchArea> scienceAreas)
        {
            using (var template = new MemoryStream(fileTemplate))
            {
                using (var excelPackage = new ExcelPackage(template))
                {
                    var workbook = excelPackage.Workbook;
                    var worksheet1 = workbook.Worksheets[1];
                    for (var i = scienceAreas.Count - 1; i >= 0; i--)
                    {
                        var area = scienceAreas[i];
                        ExcelWorksheet worksheet;
                        if (i != 0)
                        {
                            worksheet = workbook.Worksheets.Add(area.Name, worksheet1);
                        }
                        else
                        {
                            worksheet = workbook.Worksheets[1];
                        }

                        // Each sheet gets only the reports whose Basic.ScienceAreaId matches the
                        // area. With no reports, only the sheet name and A2 change.
                        var sciencesReports = reports.Where(e => e.Basic.ScienceAreaId == area.Id).ToList();

                        FillingData(worksheet, area, sciencesReports);

                    }
                    // Recomputes the formulas, including those copied into new rows, before the
                    // bytes are taken.
                    workbook.Calculate();
                    return new MemoryStream(excelPackage.GetAsByteArray());
                }
            }
        }

        /// <summary>
        /// Writes one row per report from row 8 on, across 46 columns. Columns 1–5 are fixed
        /// fields, and columns 6–46 mix index values with formula columns.
        /// </summary>
        private void FillingData(ExcelWorksheet worksheet, ResearchArea area, IList<EvaluationReport> list)
        {
            var rowNumber = 8;
            var columnNumber = 1;
            var itemNumber = 1;
            // These are template formula columns. All 21 fall within columns 6–46, which leaves 20
            // data columns, so each report's Indexes must have at least 22 entries, since
            // positions 2–21 are read.
            var excludedIndexes = new[] { 7, 9, 11, 13, 16, 18, 22, 23, 25, 27, 29, 31, 33, 35, 37, 38, 40, 42, 44, 45, 46 };
            worksheet.Name = area.Name;
            // Appends the area name to the template's existing text in A2.
            worksheet.Cells[2, 1].Value = worksheet.Cells[2, 1].Value?.ToString() + area.Name;
            if (list.Count() > 1)
            {
                // Inserts list.Count - 1 rows below row 8 with row 8's style, so three reports
                // occupy rows 8–10 and the content below them moves down.
                worksheet.InsertRow(rowNumber + 1, list.Count() - 1, rowNumber);
            }
            for (var i = 0; i < list.Count(); i++)
            {
                columnNumber = 1;
                var report = list[i];

                int count = 2;
                // Pass j = 0 writes columns 1–5 and leaves columnNumber at 6; passes 1–41 each
                // handle one of columns 6–46.
                for (int j = 0; j < 42; j++)
                {
                    if (j == 0)
                    {
                        worksheet.Cells[rowNumber, columnNumber].Value = itemNumber;
                        worksheet.Cells[rowNumber, ++columnNumber].Value = report.Basic.Department != null ? report.Basic.Department.Name : report.Basic.Organization.Name;
                        worksheet.Cells[rowNumber, ++columnNumber].Value = report.Basic.Organization.Type != null ? report.Basic.Organization.Type.Name : string.Empty;
                        // First throws if no index has code "a" or "b"; a null value is written as
                        // 0.
                        worksheet.Cells[rowNumber, ++columnNumber].Value = report.Indexes.First(e => e.Type.Code == "a").Value ?? 0;
                        worksheet.Cells[rowNumber, ++columnNumber].Value = report.Indexes.First(e => e.Type.Code == "b").Value ?? 0;
                        columnNumber++;
                    }
                    else
                    {
                        var cell = worksheet.Cells[rowNumber, columnNumber];
                        // For example, column 6 takes Indexes[2], column 7 copies a formula and
                        // column 8 takes Indexes[3].
                        if (excludedIndexes.Contains(columnNumber))
                        {
                            // R1C1 references are relative, so the formula text copied from the
                            // row above points at this row's cells.
                            cell.FormulaR1C1 = worksheet.Cells[rowNumber - 1, columnNumber].FormulaR1C1;
                        }
                        else
                        {
                            // Indexes are consumed by position, starting at 2, and only for
                            // non-formula columns.
                            cell.Value = report.Indexes[count].Value ?? 0;
                            count++;
                        }
                        columnNumber++;
                    }
                }

                rowNumber++;
                itemNumber++;
            }
        }
        /// <summary>
        /// Follows a dotted path by reflection and returns the last object reached, which may be
        /// null. For example, "Basic.Department" reads item.Basic and then its Department.
        /// </summary>
        private object GetNestedProperties(object original, string properties)
        {
            var nestedProperty = properties.Split('.');
            var itemEndIndex = nestedProperty.Length - 1;
            var nestedObject = original.GetType().GetProperty(nestedProperty[0]).GetValue(original, null);

            for (int i = 1; i <= itemEndIndex; i++)
            {
                nestedObject = nestedObject.GetType().GetProperty(nestedProperty[i])
                            .GetValue(nestedObject, null);
            }
            return nestedObject;
        }

        /// <summary>
        /// Each expression must have a member-init body, e.g. e =&gt; new Row { A = "Name", B =
        /// e.Name }. Bindings to a member access become data columns, and any other binding is read
        /// through dynamic as a constant's Value to give header text. Both lists keep binding order
        /// across all the expressions.
        /// </summary>
        private void GetHeadersAndMembers<T, TResult>(out List<string> headers, out List<MemberExpression> memberExpressions, params Expression<Func<T, TResult>>[] expressions)
        {
            headers = new List<string>();
            memberExpressions = new List<MemberExpression>();
            foreach (var expr in expressions)
            {
                foreach (dynamic binding in (expr.Body as MemberInitExpression).Bindings)
                {
                    // A value-type member assigned to an object-typed property is wrapped in a
                    // conversion, so the operand is unwrapped to reach the member.
                    MemberExpression value = binding.Expression as MemberExpression ?? (binding.Expression as UnaryExpression)?.Operand as MemberExpression;
                    if (value == null)
                    {
                        headers.Add(binding.Expression.Value);
                    }
                    else
                    {
                        memberExpressions.Add(value);
                    }
                }
            }
        }

        private string GetCellFormatting(Type fieldType)
        {
            if (fieldType == typeof(DateTime) || fieldType == typeof(DateTime?))
            {
                return "dd-mm-yyyy";
            }
            else if (fieldType == typeof(double) || fieldType == typeof(double?) || fieldType == typeof(decimal) || fieldType == typeof(decimal?))
            {
                return "0.00";
            }
            return null;
        }

        /// <summary>
        /// Uses the same column logic as Export, but because the items are typed object, a direct
        /// member is recognised by its parent being the lambda parameter.
        /// </summary>
        private void ConstructSheet<TResult>(ExcelWorksheet worksheet, ExportExcelMultiSheet<TResult> exportSheet)
        {
            List<string> headers;
            List<MemberExpression> memberExpressions;

            GetHeadersAndMembers(out headers, out memberExpressions, exportSheet.Expressions.ToArray());

            bool[] isWrapped = new bool[headers.Count];

            var counter = 1;
            var rowCounter = 1;
            //construct header
            foreach (var name in headers)
            {
                worksheet.Cells[rowCounter, counter].Value = name;
                counter++;
            }
            //construct rows
            foreach (var item in exportSheet.Items)
            {
                counter = 1;
                rowCounter++;



                foreach (var value in memberExpressions)
                {
                    object cellValue = null;
                    if (value.Expression is ParameterExpression)
                    {
                        cellValue = item.GetType().GetProperty(value.Member.Name)
                           .GetValue(item, null);
                    }
                    else
                    {

                        var nestedProperty = GetNestedProperties(item, value.Expression.ToString().Substring(2));
                        if (nestedProperty == null)
                        {
                            cellValue = null;
                        }
                        else
                        {
                            cellValue = nestedProperty.GetType().GetProperty(value.Member.Name).GetValue(nestedProperty, null);
                        }
                    }
                    //set cell value             
                    if (cellValue != null && cellValue.GetType().BaseType == typeof(System.Enum))
                    {
                        worksheet.Cells[rowCounter, counter].Value = utility.GetDescription(cellValue);
                    }
                    else
                    {
                        worksheet.Cells[rowCounter, counter].Value = cellValue;
                    }

                    var memberType = value.Type;

                    //format cell value
                    if ((memberType == typeof(bool) || memberType == typeof(bool?)) && worksheet.Cells[rowCounter, counter].Value != null)
                    {
                        var boolValue = (bool)worksheet.Cells[rowCounter, counter].Value;
                        var strValue = "Не";
                        if (boolValue) strValue = "Да";
                        worksheet.Cells[rowCounter, counter].Value = strValue;
                    }

                    worksheet.Cells[rowCounter, counter].Style.Numberformat.Format = GetCellFormatting(memberType);





                    // WrapText column if long
                    if (!isWrapped[counter - 1]
                        && worksheet.Cells[rowCounter, counter].Value != null
                        && worksheet.Cells[rowCounter, counter].Value.ToString().Length > 80)
                    {
                        worksheet.Column(counter).Width = 80;
                        worksheet.Column(counter).Style.WrapText = true;
                        isWrapped[counter - 1] = true;
                    }

                    counter++;
                }

            }

            // AutoFit for all columns
            for (var i = 0; i <= headers.Count - 1; i++)
            {
                if (!isWrapped[i])
                {
                    worksheet.Column(i + 1).AutoFit();
                }
            }
        }
    }


}
