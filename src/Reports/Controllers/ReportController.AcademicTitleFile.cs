/*
 * Turns a list of per-organization scientist counts into a report and writes it to a
 * caller-supplied stream. The private method hands the rows and a set of column definitions to
 * processorReport.ExportScientist, then copies what that call returns into the output stream. The
 * output stream is closed when writing ends.
 */
using System.Web.Http;
using System.Net.Http;
using System.Data.Entity;
using System.Runtime.InteropServices.ComTypes;
using System.Web;
using System.Net.Http.Headers;
using System;
using OfficeOpenXml;
using System.IO;
using System.Linq.Expressions;
using LanriZa.Reports.Dtos;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace LanriZa.Reports.Controllers
{
    public partial class ReportController : ApiController
    {

        /// <summary>
        /// Отчет по звания и градуси
        /// </summary>
        private async Task AcademicTitleWriteFile(List<ScientistAcademicTitleDto> result, Stream outputStream)
        {
            // The using block disposes the caller's stream once the copy finishes, or if the
            // export or the copy throws, so the caller must not read or write that stream after
            // this method returns.
            using (outputStream)
            {
                // Each of the thirteen expressions maps one row to a cell value and its column
                // header. Because they are passed as expression trees rather than compiled
                // delegates, ExportScientist receives each mapping as data it can inspect. Adding
                // a column means adding one more entry here.
                await processorReport.ExportScientist(result, new Expression<Func<ScientistAcademicTitleDto, ExcelTableTupleReportDto>>[]
                {
                    e => new ExcelTableTupleReportDto { CellItem = e.OrderNumber , ColumnName  = "№"},
                    e => new ExcelTableTupleReportDto { CellItem = e.OrganizationName , ColumnName  = "Организация"},
                    e => new ExcelTableTupleReportDto { CellItem = e.ScientistCount , ColumnName  = "Общ брой учени"},
                    e => new ExcelTableTupleReportDto { CellItem = e.ScientistWithoutContract, ColumnName =  "Общ брой учени на АД" },
                    e => new ExcelTableTupleReportDto { CellItem = e.ScientistProfessorCount, ColumnName =  "Учени на АД - Професори"  },
                    e => new ExcelTableTupleReportDto { CellItem = e.ScientistDocentCount, ColumnName =  "Учени на АД - Доценти"  },
                    e => new ExcelTableTupleReportDto { CellItem = e.ScientistChiefAssistantCount, ColumnName =  "Учени на АД - Главни асистенти" },
                    e => new ExcelTableTupleReportDto { CellItem = e.ScientistAssistantCount, ColumnName =  "Учени на АД - Асистенти" },
                    e => new ExcelTableTupleReportDto { CellItem = e.ScientistWithoutTitleCount, ColumnName = "Учени на АД - Друго"  },
                    e => new ExcelTableTupleReportDto { CellItem = e.ScientistWithContract, ColumnName = "Учени на ТД" },
                    e => new ExcelTableTupleReportDto { CellItem = e.DoctorCount, ColumnName = "Доктори" },
                    e => new ExcelTableTupleReportDto { CellItem = e.DoctorOfScienceCount, ColumnName = "Доктори на науките" },
                    e => new ExcelTableTupleReportDto { CellItem = e.PublicationCount , ColumnName  = "Публикации"}
                }).CopyToAsync(outputStream);
            }
        }
    }
}
