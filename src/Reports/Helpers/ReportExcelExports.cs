/*
 * Turns report rows into spreadsheet workbooks and copies each one into the caller's stream. Each
 * public method passes its rows and a fixed list of column expressions, each pairing a header with
 * the row member shown under it, to a workbook builder. It then hands the resulting MemoryStream
 * to Write, which copies it into the target stream and disposes both. The faculty report alone is
 * built by ExcelProcessorReport.ExportScientist. After any of these calls the caller's stream is
 * disposed and can't be written to again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq.Expressions;
using LanriZa.Infrastructure.ExcelProcessor;
using LanriZa.Reports.Dtos;

namespace LanriZa.Reports.Helpers
{
    /// <summary>
    /// Writes the report workbooks into a response stream. Each method closes the stream when the
    /// workbook is written, which ends the pushed response.
    /// </summary>
    public static class ReportExcelExports
    {
        /// <summary>
        /// Twelve columns, one per count of the scientist report with the organisation name first.
        /// The faculty export below repeats them after a leading № column.
        /// </summary>
        public static void ExportScientistReport(this IExcelProcessor processor, IEnumerable<ScientistReportDto> list, Stream stream)
        {
            // This is the processor's Export that takes column expressions; the two-argument
            // Export of ExcelProcessorExtensions can't accept them.
            Write(processor.Export(list,
                v => new ExcelTableTupleReportDto { CellItem = v.OrganizationName, ColumnName = "Организация" },
                v => new ExcelTableTupleReportDto { CellItem = v.ScientistCount, ColumnName = "Общ брой учени" },
                v => new ExcelTableTupleReportDto { CellItem = v.ScientistWithoutContract, ColumnName = "Общ брой учени на АД" },
                v => new ExcelTableTupleReportDto { CellItem = v.ScientistProfessorCount, ColumnName = "Учени на АД - Професори" },
                v => new ExcelTableTupleReportDto { CellItem = v.ScientistDocentCount, ColumnName = "Учени на АД - Доценти" },
                v => new ExcelTableTupleReportDto { CellItem = v.ScientistChiefAssistantCount, ColumnName = "Учени на АД - Главни асистенти" },
                v => new ExcelTableTupleReportDto { CellItem = v.ScientistAssistantCount, ColumnName = "Учени на АД - Асистенти" },
                v => new ExcelTableTupleReportDto { CellItem = v.ScientistWithoutTitleCount, ColumnName = "Учени на АД - Друго" },
                v => new ExcelTableTupleReportDto { CellItem = v.ScientistWithContract, ColumnName = "Учени на ТД" },
                v => new ExcelTableTupleReportDto { CellItem = v.DoctorCount, ColumnName = "Доктори" },
                v => new ExcelTableTupleReportDto { CellItem = v.DoctorOfScienceCount, ColumnName = "Доктори на науките" },
                v => new ExcelTableTupleReportDto { CellItem = v.PublicationCount, ColumnName = "Публикации" }), stream);
        }

        /// <summary>
        /// Top-level rows carry BoldExcelField, so the sheet is written by ExcelProcessorReport,
        /// which sets their organisation cell in bold.
        /// </summary>
        public static void ExportScientistFacultyReport(this IExcelProcessor processor, IEnumerable<ScientistFacultyReportDto> list, Stream stream)
        {
            // OrderNumber comes first so that the numbers FacultyStatusReportProvider and
            // ScientistStatisticProvider give top-level organisations fill the first column, while
            // unnumbered unit rows show whatever OrderNumber they carry.
            Write(new ExcelProcessorReport().ExportScientist(list,
                v => new ExcelTableTupleReportDto { CellItem = v.OrderNumber, ColumnName = "№" },
                v => new ExcelTableTupleReportDto { CellItem = v.OrganizationName, ColumnName = "Организация" },
                v => new ExcelTableTupleReportDto { CellItem = v.ScientistCount, ColumnName = "Общ брой учени" },
                v => new ExcelTableTupleReportDto { CellItem = v.ScientistWithoutContract, ColumnName = "Общ брой учени на АД" },
                v => new ExcelTableTupleReportDto { CellItem = v.ScientistProfessorCount, ColumnName = "Учени на АД - Професори" },
                v => new ExcelTableTupleReportDto { CellItem = v.ScientistDocentCount, ColumnName = "Учени на АД - Доценти" },
                v => new ExcelTableTupleReportDto { CellItem = v.ScientistChiefAssistantCount, ColumnName = "Учени на АД - Главни асистенти" },
                v => new ExcelTableTupleReportDto { CellItem = v.ScientistAssistantCount, ColumnName = "Учени на АД - Асистенти" },
                v => new ExcelTableTupleReportDto { CellItem = v.ScientistWithoutTitleCount, ColumnName = "Учени на АД - Друго" },
                v => new ExcelTableTupleReportDto { CellItem = v.ScientistWithContract, ColumnName = "Учени на ТД" },
                v => new ExcelTableTupleReportDto { CellItem = v.DoctorCount, ColumnName = "Доктори" },
                v => new ExcelTableTupleReportDto { CellItem = v.DoctorOfScienceCount, ColumnName = "Доктори на науките" },
                v => new ExcelTableTupleReportDto { CellItem = v.PublicationCount, ColumnName = "Публикации" }), stream);
        }

        /// <summary>
        /// The columns follow the fields that GetScientistPublication selects, one row per
        /// publication.
        /// </summary>
        public static void ExportPublicationReport(this IExcelProcessor processor, IEnumerable<PublicationReportDto> list, Stream stream)
        {
            Write(processor.Export(list,
                v => new ExcelTableTupleReportDto { CellItem = v.Name, ColumnName = "Име на учен" },
                v => new ExcelTableTupleReportDto { CellItem = v.PublicationTypeName, ColumnName = "Вид на публикация" },
                v => new ExcelTableTupleReportDto { CellItem = v.OriginalTitle, ColumnName = "Оригинално заглавие" },
                v => new ExcelTableTupleReportDto { CellItem = v.Year, ColumnName = "Година на издаване" },
                v => new ExcelTableTupleReportDto { CellItem = v.Edition, ColumnName = "Издателски данни" },
                v => new ExcelTableTupleReportDto { CellItem = v.PublicationIndex, ColumnName = "Инф. бази данни, в които е реферирана/индексирана публикацията" },
                v => new ExcelTableTupleReportDto { CellItem = v.CoAuthors, ColumnName = "Съавтори" }), stream);
        }

        /// <summary>
        /// Four columns for the rows of the publication-by-research-area report, including any
        /// total row that the service appends to its list.
        /// </summary>
        public static void ExportScientistPublicationResearchAreaReport(this IExcelProcessor processor, IEnumerable<ScientistPublicationResearchAreaReportDto> list, Stream stream)
        {
            Write(processor.Export(list,
                v => new ExcelTableTupleReportDto { CellItem = v.RowNumber, ColumnName = "№" },
                v => new ExcelTableTupleReportDto { CellItem = v.InstitutionName, ColumnName = "Организация/ВУЗ" },
                v => new ExcelTableTupleReportDto { CellItem = v.ResearchAreaName, ColumnName = "Професионално направление" },
                v => new ExcelTableTupleReportDto { CellItem = v.PublicationCount, ColumnName = "Бр. научни публикации" }), stream);
        }

        /// <summary>
        /// Copies a built workbook into the target and disposes both. The using blocks close in
        /// reverse order on any exit, so the target is disposed even if the copy throws.
        /// </summary>
        private static void Write(MemoryStream workbook, Stream stream)
        {
            using (stream)
            using (workbook)
            {
                // CopyTo reads from the workbook's current position, so the workbook must arrive
                // positioned at its start, as a MemoryStream built from a byte array is; a stream
                // left at its end would copy nothing.
                workbook.CopyTo(stream);
            }
        }
    }
}
