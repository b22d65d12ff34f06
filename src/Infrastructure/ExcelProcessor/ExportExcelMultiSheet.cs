/*
 * Describes one sheet for ExportMultiSheet: its name, its untyped items and the member-init
 * expressions that give its headers and columns.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace LanriZa.Infrastructure.ExcelProcessor
{
    public class ExportExcelMultiSheet<TResult>
    {
        public string SheetName { get; set; }
        public List<object> Items { get; set; }
        public List<Expression<Func<object, TResult>>> Expressions { get; set; }
    }
}
