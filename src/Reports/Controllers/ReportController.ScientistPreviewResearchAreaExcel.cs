/*
 * Builds an Excel-style export for the scientist preview report by faculty and research area, and
 * streams it back as the body of a POST response. The action fetches the report rows first. It
 * then hands a push callback to PushStreamContent, and that callback writes the file when the
 * response body is sent. The callback chooses one of two column layouts from the filter's part
 * type and copies the stream returned by processorReport.ExportScientist into the response. The
 * two layouts differ only in the header text of the fifth column. Both are built from the same
 * export items.
 */
using LanriZa.Reports.Dtos;
using LanriZa.Reports.Enums;
using Newtonsoft.Json;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Web.Http;
using LanriZa.Reports;
using System;
using System.Linq.Expressions;
using System.Web;
using RazorEngine;

namespace LanriZa.Reports.Controllers
{
    public partial class ReportController : ApiController
    {
        #region action

        /// <summary>
        /// Accepts the filter in the POST body and returns status 200 with streamed content.
        /// Nothing in this action checks for a null filter.
        /// </summary>
        [HttpPost]
        [Route("getExcelFileForScientistPreviewFacultyResearchAreaReport")]
        public async Task<HttpResponseMessage> GetScientistPreviewFacultyResearchAreaReportExcel(
            ScientistPreviewFacultyResearchAreaReportFilterDto filter)
        {
            // Runs the report query before the response is built, so the query executes while the
            // action is still running. Converting the rows into export items waits until the push
            // callback runs.
            var reportList = scientistPreviewFacultyResearchAreaReportService.GetReport(filter);

            // Create the HttpContent for the report stream
            var content = new PushStreamContent(async (outputStream, httpContent, transportContent) =>
            {
                // Disposing the output stream is what tells PushStreamContent that the body is
                // complete. Without this using block, the client would not see the end of the
                // response.
                using (outputStream)
                {
                    // The two checks are separate ifs, but each tests a different value of the
                    // same PartType, so at most one of them writes. If PartType is neither
                    // AcademicRank nor AcademicDegree, nothing is copied and the response body is
                    // empty with status 200.
                    if (filter.PartType == PartSearchReportTypeEnum.AcademicRank)
                    {
                        // Each expression in the array stands for one column and pairs a property
                        // of ScientistPreviewFacultyResearchAreaExportDto with its header text.
                        // The fifth column's header marks it as the academic position column, and
                        // it takes its value from AcademicRankDegreeName.
                        var result = processorReport
                            .ExportScientist(
                                scientistPreviewFacultyResearchAreaReportService.GetItemsForExport(reportList),
                                new Expression<Func<ScientistPreviewFacultyResearchAreaExportDto, ExcelTableTupleReportDto>>[]
                                {
                                    e => new ExcelTableTupleReportDto
                                    {
                                        CellItem = e.OrganizationName,
                                        ColumnName = "Организация"
                                    },
                                    e => new ExcelTableTupleReportDto
                                    {
                                        CellItem = e.FacultyName,
                                        ColumnName = "Факултет"
                                    },
                                    e => new ExcelTableTupleReportDto
                                    {
                                        CellItem = e.ScientistName,
                                        ColumnName = "Име на учен"
                                    },
                                    e => new ExcelTableTupleReportDto
                                    {
                                        CellItem = e.ScientistNameAlt,
                                        ColumnName = "Име на учен - на английски"
                                    },
                                    e => new ExcelTableTupleReportDto
                                    {
                                        CellItem = e.AcademicRankDegreeName,
                                        ColumnName =
                                            "Академична длъжност / Посочена е само последната академична длъжност към организацията / "
                                    },
                                    e => new ExcelTableTupleReportDto
                                    {
                                        CellItem = e.AcademicRankDegreeResearchAreaName,
                                        ColumnName = "Професионално направление"
                                    },
                                });
                        // Copies the generated file into the response stream asynchronously. This
                        // runs while the response body is being written, after the action method
                        // has already returned.
                        await result.CopyToAsync(outputStream);
                    }

                    // This branch handles the academic degree view. It reads the same
                    // AcademicRankDegreeName and AcademicRankDegreeResearchAreaName fields as the
                    // rank branch.
                    if (filter.PartType == PartSearchReportTypeEnum.AcademicDegree)
                    {
                        // These columns match the rank layout except the fifth one. Its header
                        // names the scientific degree column, so the same property is labelled as
                        // a degree here instead of a position.
                        var result = processorReport
                            .ExportScientist(
                                scientistPreviewFacultyResearchAreaReportService.GetItemsForExport(reportList),
                                new Expression<Func<ScientistPreviewFacultyResearchAreaExportDto, ExcelTableTupleReportDto>>[]
                                {
                                    e => new ExcelTableTupleReportDto
                                    {
                                        CellItem = e.OrganizationName,
                                        ColumnName = "Организация"
                                    },
                                    e => new ExcelTableTupleReportDto
                                    {
                                        CellItem = e.FacultyName,
                                        ColumnName = "Факултет"
                                    },
                                    e => new ExcelTableTupleReportDto
                                    {
                                        CellItem = e.ScientistName,
                                        ColumnName = "Име на учен"
                                    },
                                    e => new ExcelTableTupleReportDto
                                    {
                                        CellItem = e.ScientistNameAlt,
                                        ColumnName = "Име на учен - на английски"
                                    },
                                    e => new ExcelTableTupleReportDto
                                    {
                                        CellItem = e.AcademicRankDegreeName,
                                        ColumnName =
                                            "Научна степен / Посочена е само най-високата научна степен към организацията / "
                                    },
                                    e => new ExcelTableTupleReportDto
                                    {
                                        CellItem = e.AcademicRankDegreeResearchAreaName,
                                        ColumnName = "Професионално направление"
                                    },
                                });
                        // This is the same asynchronous copy as in the rank branch. It completes
                        // before the using block disposes the output stream.
                        await result.CopyToAsync(outputStream);
                    }
                }
            });

            // Set the Content-Type
            content.Headers.ContentType = new MediaTypeHeaderValue("text/plain");

            // Construct the response
            return new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = content
            };
        }

        #endregion

        #region EXCEL

        #endregion
    }
}
