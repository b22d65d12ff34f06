using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using LanriZa.Common.Extensions;
using LanriZa.Infrastructure.ExcelProcessor;
using OfficeOpenXml;

namespace LanriZa.Reports
{
    /// <summary>
    /// Export of a report list without a column list: every public instance property of a plain
    /// type (text, number, date, flag) becomes a column headed by the property name, in declaration
    /// order. The items of a nested list (an organisation's faculties, a faculty's scientists) follow
    /// their parent as rows of their own, their properties in the columns of the same name, new names
    /// added after. Values are written as the processor writes them: flags as Да/Не, enumerations by
    /// description, dates as dd-mm-yyyy and fractions with two decimals.
    /// </summary>
    public static class ExcelProcessorExtensions
    {
        public static MemoryStream Export<T>(this IExcelProcessor processor, IEnumerable<T> list)
        {
            var columns = new List<string>();
            AddColumns(typeof(T), columns, new HashSet<Type>());
            var rows = new List<object>();
            foreach (var item in list)
            {
                AddRows(item, rows);
            }

            using (var package = new ExcelPackage())
            {
                var worksheet = package.Workbook.Worksheets.Add("GeneratedWorksheet");
                for (var col = 0; col < columns.Count; col++)
                {
                    worksheet.Cells[1, col + 1].Value = columns[col];
                }

                for (var row = 0; row < rows.Count; row++)
                {
                    foreach (var property in Plain(rows[row].GetType()).Where(p => columns.Contains(p.Name)))
                    {
                        var cell = worksheet.Cells[row + 2, columns.IndexOf(property.Name) + 1];
                        var value = property.GetValue(rows[row], null);
                        cell.Value = value is bool flag ? (flag ? "Да" : "Не") : value is Enum enumValue ? enumValue.GetDescription() : value;
                        var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                        if (type == typeof(DateTime) || type == typeof(double) || type == typeof(decimal))
                        {
                            cell.Style.Numberformat.Format = type == typeof(DateTime) ? "dd-mm-yyyy" : "0.00";
                        }
                    }
                }

                for (var col = 1; col <= columns.Count; col++)
                {
                    worksheet.Column(col).AutoFit();
                }

                return new MemoryStream(package.GetAsByteArray());
            }
        }

        private static IEnumerable<PropertyInfo> Properties(Type type) =>
            type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanRead && p.GetIndexParameters().Length == 0);

        private static IEnumerable<PropertyInfo> Plain(Type type) => Properties(type).Where(p => IsPlain(p.PropertyType));

        /// <summary>
        /// The type's nested lists, those of items without lists of their own first (an
        /// organisation's own scientists before its faculties).
        /// </summary>
        private static IEnumerable<PropertyInfo> Lists(Type type) =>
            Properties(type).Where(IsList).OrderBy(p => ElementType(p) != null && Properties(ElementType(p)).Any(IsList));

        private static bool IsList(PropertyInfo property) =>
            property.PropertyType != typeof(string) && typeof(IEnumerable).IsAssignableFrom(property.PropertyType);

        private static Type ElementType(PropertyInfo list) =>
            list.PropertyType.IsArray ? list.PropertyType.GetElementType()
                : list.PropertyType.GetInterfaces().Concat(new[] { list.PropertyType })
                    .Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>))
                    .Select(i => i.GetGenericArguments()[0]).FirstOrDefault();

        private static void AddColumns(Type type, List<string> columns, HashSet<Type> seen)
        {
            if (!seen.Add(type))
            {
                return;
            }

            columns.AddRange(Plain(type).Select(p => p.Name).Where(name => !columns.Contains(name)));
            foreach (var element in Lists(type).Select(ElementType).Where(e => e != null))
            {
                AddColumns(element, columns, seen);
            }
        }

        private static void AddRows(object item, List<object> rows)
        {
            rows.Add(item);
            foreach (var list in Lists(item.GetType()))
            {
                foreach (var child in (IEnumerable)list.GetValue(item, null) ?? new object[0])
                {
                    AddRows(child, rows);
                }
            }
        }

        private static bool IsPlain(Type type)
        {
            var underlying = Nullable.GetUnderlyingType(type) ?? type;
            return underlying.IsPrimitive || underlying.IsEnum || underlying == typeof(string) || underlying == typeof(decimal)
                   || underlying == typeof(DateTime) || underlying == typeof(DateTimeOffset) || underlying == typeof(Guid);
        }
    }
}
