/*
 * Serves three spreadsheet report downloads over HTTP GET, and each follows the same path. A
 * provider field of the controller is queried for the rows while the action runs. The response
 * body is produced later, when PushContent invokes its callback. Inside that callback,
 * processorReport receives the rows and an array of expression trees, each mapping one DTO to an
 * ExcelTableTupleReportDto that pairs a cell value with a column header. The stream it returns is
 * then copied into the response's output stream.
 */
using FilesStorage;
using Microsoft.Win32;
using LanriZa.Reports.Dtos;
using LanriZa.Reports.Helpers;
using LanriZa.Reports.Providers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RazorEngine;
using RazorEngine.Templating;
using System;
using System.Dynamic;
using System.Linq.Expressions;
using System.Net.Http;
using System.Web.Http;

namespace LanriZa.Reports.Controllers
{
    public partial class ReportController : ApiController
    {
        

        /// <summary>
        /// Answers GET on FacultyDetail/ExportAll with the faculty status rows exported in the
        /// thirteen-column ScientistFacultyReportDto layout.
        /// </summary>
        [HttpGet]
        [Route("FacultyDetail/ExportAll")]
        public HttpResponseMessage GetFacultyDetailReportExportAll()
        {
            // The rows are fetched here, outside the push callback, so this provider call runs
            // during the action itself rather than while the body is being written.
            var result = facultyStatusReportProvider.ExportAll();

            // Only Content is set on the message, so the status stays at the HttpResponseMessage
            // default and no content headers are added in this method.
            HttpResponseMessage response = new HttpResponseMessage()
            {
                Content = new PushContent(async (outputStream, content, context) => {
                    // The callback owns the output stream and disposes it once the copy finishes,
                    // whether it ends normally or throws, so the body is closed only after all
                    // bytes have been written.
                    using (outputStream)
                    {
                    // Member access binds tighter than await, so ExportScientist is called
                    // synchronously and only the CopyToAsync on its returned stream is awaited.
                    // The array pairs each DTO property with a header text, in the order written,
                    // and this list must be kept in step with the identical list in
                    // GetScientistExportByFaculty if both downloads should match.
                    await processorReport.ExportScientist(result, new Expression<Func<ScientistFacultyReportDto, ExcelTableTupleReportDto>>[]
                    {
                        e =>
                            new ExcelTableTupleReportDto
                            {
                                CellItem = e.OrderNumber,
                                ColumnName = "№"
                            },
                        e =>
                            new ExcelTableTupleReportDto
                            {
                                CellItem = e.OrganizationName,
                                ColumnName = "Организация"
                            },
                        e =>
                            new ExcelTableTupleReportDto
                            {
                                CellItem = e.ScientistCount,
                                ColumnName = "Общ брой учени"
                            },
                        e =>
                            new ExcelTableTupleReportDto
                            {
                                CellItem = e.ScientistWithoutContract,
                                ColumnName = "Общ брой учени на АД"
                            },
                        e =>
                            new ExcelTableTupleReportDto
                            {
                                CellItem = e.ScientistProfessorCount,
                                ColumnName = "Учени на АД - Професори"
                            },
                        e =>
                            new ExcelTableTupleReportDto
                            {
                                CellItem = e.ScientistDocentCount,
                                ColumnName = "Учени на АД - Доценти"
                            },
                        e =>
                            new ExcelTableTupleReportDto
                            {
                                CellItem = e.ScientistChiefAssistantCount,
                                ColumnName = "Учени на АД - Главни асистенти"
                            },
                        e =>
                            new ExcelTableTupleReportDto
                            {
                                CellItem = e.ScientistAssistantCount,
                                ColumnName = "Учени на АД - Асистенти"
                            },
                        e =>
                            new ExcelTableTupleReportDto
                            {
                                CellItem = e.ScientistWithoutTitleCount,
                                ColumnName = "Учени на АД - Друго"
                            },
                        e =>
                            new ExcelTableTupleReportDto
                            {
                                CellItem = e.ScientistWithContract,
                                ColumnName = "Учени на ТД"
                            },
                        e =>
                            new ExcelTableTupleReportDto
                            {
                                CellItem = e.DoctorCount,
                                ColumnName = "Доктори"
                            },
                        e =>
                            new ExcelTableTupleReportDto
                            {
                                CellItem = e.DoctorOfScienceCount,
                                ColumnName = "Доктори на науките"
                            },
                        e =>
                            new ExcelTableTupleReportDto
                            {
                                CellItem = e.PublicationCount,
                                ColumnName = "Публикации"
                            }

                    }).CopyToAsync(outputStream);
                    }
                })
            };

            // The message is returned before any spreadsheet bytes exist, because the export runs
            // only when the framework writes the content.
            return response;
        }


        /// <summary>
        /// Answers GET on Preview/Export with one row per scientist preview record, exported
        /// through ExportScientistPreview with six columns.
        /// </summary>
        [HttpGet]
        [Route("Preview/Export")]
        public HttpResponseMessage GetPriviewReportExport()
        {
            // Unlike the faculty exports, the rows come from scientistFileProvider and have the
            // type ScientistPreviewFacultyExportDto, so they use their own column list.
            var result = scientistFileProvider.ExportPreview();

            // The response is built the same way as in the faculty exports: the rows are captured
            // by the closure, and the export happens inside the push callback.
            HttpResponseMessage response = new HttpResponseMessage()
            {
                Content = new PushContent(async (outputStream, content, context) => {
                    // The using block disposes the output stream after the awaited copy completes,
                    // including when the export throws.
                    using (outputStream)
                    {
                    // Five columns copy DTO properties directly, while the profile column is a
                    // computed string. It is the fixed profile address followed by the row's
                    // ScientistId, so a row whose id is 42 gets a link ending in 42. The trailing
                    // comma after the last element is allowed in a C# array initializer and adds
                    // no column.
                    await processorReport.ExportScientistPreview(result, new Expression<Func<ScientistPreviewFacultyExportDto, ExcelTableTupleReportDto>>[]
                    {
                    e =>
                        new ExcelTableTupleReportDto
                        {
                            CellItem = e.Organization,
                            ColumnName = "Организация"
                        },
                    e =>
                        new ExcelTableTupleReportDto
                        {
                            CellItem = e.Title,
                            ColumnName = "Научно звание"
                        },
                    e =>
                        new ExcelTableTupleReportDto
                        {
                            CellItem = e.Scientific_Area,
                            ColumnName = "Научна област"
                        },
                    e =>
                        new ExcelTableTupleReportDto
                        {
                            CellItem = e.Scientific_Direction,
                            ColumnName = "Закрепена научна област"
                        },
                    e =>
                        new ExcelTableTupleReportDto
                        {
                            CellItem = e.Specialty,
                            ColumnName = "Закрепена научна специалност"
                        },
                    e =>
                        new ExcelTableTupleReportDto
                        {
                            CellItem = "https://portal.example/app/#/scientist/detail/"+ e.ScientistId.ToString(),
                            ColumnName = "Потребителски профил"
                        },

                    }).CopyToAsync(outputStream);
                    }
                })
            };

            // The caller receives the message at once, and the preview spreadsheet is streamed
            // when the content is serialized.
            return response;
        }


        /// <summary>
        /// Answers GET on Export/Scientist/ByFaculty. Its column layout is the same as
        /// FacultyDetail/ExportAll, and only the source of the rows differs.
        /// </summary>
        [HttpGet]
        [Route("Export/Scientist/ByFaculty")]
        public HttpResponseMessage GetScientistExportByFaculty()
        {
            // ExportForAllFacultites on scientistStatisticProvider yields
            // ScientistFacultyReportDto rows, which is what lets this endpoint reuse
            // ExportScientist and its thirteen-column mapping.
            var result = scientistStatisticProvider.ExportForAllFacultites();

            // As in the other two actions, only the rows are computed up front, and the mapping
            // and spreadsheet generation are deferred into the PushContent callback.
            HttpResponseMessage response = new HttpResponseMessage()
            {
                Content = new PushContent(async (outputStream, content, context) => {
                    // Disposing the output stream here ties the end of the response body to the
                    // completion of the awaited copy.
                    using (outputStream)
                    {
                    // This expression array duplicates the one in GetFacultyDetailReportExportAll
                    // column for column, from the order number through the publication count, so a
                    // change to one list does not reach the other. ExportScientist runs
                    // synchronously before CopyToAsync is awaited.
                    await processorReport.ExportScientist(result, new Expression<Func<ScientistFacultyReportDto, ExcelTableTupleReportDto>>[]
                    {
                        e =>
                            new ExcelTableTupleReportDto
                            {
                                CellItem = e.OrderNumber,
                                ColumnName = "№"
                            },
                        e =>
                            new ExcelTableTupleReportDto
                            {
                                CellItem = e.OrganizationName,
                                ColumnName = "Организация"
                            },
                        e =>
                            new ExcelTableTupleReportDto
                            {
                                CellItem = e.ScientistCount,
                                ColumnName = "Общ брой учени"
                            },
                        e =>
                            new ExcelTableTupleReportDto
                            {
                                CellItem = e.ScientistWithoutContract,
                                ColumnName = "Общ брой учени на АД"
                            },
                        e =>
                            new ExcelTableTupleReportDto
                            {
                                CellItem = e.ScientistProfessorCount,
                                ColumnName = "Учени на АД - Професори"
                            },
                        e =>
                            new ExcelTableTupleReportDto
                            {
                                CellItem = e.ScientistDocentCount,
                                ColumnName = "Учени на АД - Доценти"
                            },
                        e =>
                            new ExcelTableTupleReportDto
                            {
                                CellItem = e.ScientistChiefAssistantCount,
                                ColumnName = "Учени на АД - Главни асистенти"
                            },
                        e =>
                            new ExcelTableTupleReportDto
                            {
                                CellItem = e.ScientistAssistantCount,
                                ColumnName = "Учени на АД - Асистенти"
                            },
                        e =>
                            new ExcelTableTupleReportDto
                            {
                                CellItem = e.ScientistWithoutTitleCount,
                                ColumnName = "Учени на АД - Друго"
                            },
                        e =>
                            new ExcelTableTupleReportDto
                            {
                                CellItem = e.ScientistWithContract,
                                ColumnName = "Учени на ТД"
                            },
                        e =>
                            new ExcelTableTupleReportDto
                            {
                                CellItem = e.DoctorCount,
                                ColumnName = "Доктори"
                            },
                        e =>
                            new ExcelTableTupleReportDto
                            {
                                CellItem = e.DoctorOfScienceCount,
                                ColumnName = "Доктори на науките"
                            },
                        e =>
                            new ExcelTableTupleReportDto
                            {
                                CellItem = e.PublicationCount,
                                ColumnName = "Публикации"
                            }

                    }).CopyToAsync(outputStream);
                    }
                })
            };

            // The returned message carries only the deferred content. Any failure inside the
            // export surfaces while the body is being written, not when this method returns.
            return response;
        }
    }
}
