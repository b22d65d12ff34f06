using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using LanriZa.Infrastructure.ExcelProcessor;
using LanriZa.Reports.Dtos;

namespace LanriZa.Reports
{
    /// <summary>
    /// Export of a report list without a column list: every public instance property of a plain
    /// type (text, number, date, flag) becomes a column headed by the property name, in declaration
    /// order. Nested lists are left out.
    /// </summary>
    public static class ExcelProcessorExtensions
    {
        public static MemoryStream Export<T>(this IExcelProcessor processor, IEnumerable<T> list)
        {
            var parameter = Expression.Parameter(typeof(T), "e");
            var cellItem = typeof(ExcelTableTupleReportDto).GetProperty(nameof(ExcelTableTupleReportDto.CellItem));
            var columnName = typeof(ExcelTableTupleReportDto).GetProperty(nameof(ExcelTableTupleReportDto.ColumnName));

            var columns = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.GetIndexParameters().Length == 0 && IsPlain(p.PropertyType))
                .Select(p => Expression.Lambda<Func<T, ExcelTableTupleReportDto>>(
                    Expression.MemberInit(Expression.New(typeof(ExcelTableTupleReportDto)),
                        Expression.Bind(cellItem, Expression.Convert(Expression.Property(parameter, p), typeof(object))),
                        Expression.Bind(columnName, Expression.Constant(p.Name))),
                    parameter))
                .ToArray();

            return processor.Export(list, columns);
        }

        private static bool IsPlain(Type type)
        {
            var underlying = Nullable.GetUnderlyingType(type) ?? type;
            return underlying.IsPrimitive || underlying.IsEnum || underlying == typeof(string) || underlying == typeof(decimal)
                   || underlying == typeof(DateTime) || underlying == typeof(DateTimeOffset) || underlying == typeof(Guid);
        }
    }
}
