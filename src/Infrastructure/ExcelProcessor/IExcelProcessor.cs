/*
 * Contract for building Excel workbooks in memory, each returned as a MemoryStream. It can build
 * one sheet from items and selector expressions, several sheets at once, or an evaluation export
 * filled into a template given as bytes.
 */
using LanriZa.EvaluationModule.Models;
using LanriZa.Nomenclatures.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq.Expressions;

namespace LanriZa.Infrastructure.ExcelProcessor
{
    public interface IExcelProcessor
    {
        MemoryStream Export<T, TResult>(IEnumerable<T> list, params Expression<Func<T, TResult>>[] expr);

        MemoryStream ExportMultiSheet<TResult>(IEnumerable<ExportExcelMultiSheet<TResult>> exportSheets);

        MemoryStream EvaluationsExport(byte[] fileTemplate, IList<EvaluationReport> reports, IList<ResearchArea> scienceAreas);
    }
}
