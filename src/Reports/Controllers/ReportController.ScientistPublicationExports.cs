/*
 * Three GET endpoints build downloadable spreadsheet reports about scientists and their
 * publications, and all three work the same way. Each awaits a query on processorReport, then
 * creates a response whose body is written later through PushStreamContent. That callback hands
 * the rows and a set of column selectors to processorReport.ExportScientist and copies the stream
 * it returns to the client. Each selector turns one row into an ExcelTableTupleReportDto that
 * pairs a cell value with its column heading. Content-Disposition is set after the content exists,
 * so the client saves the body as a dated file.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Web.Http;
using LanriZa.Reports.Dtos;

namespace LanriZa.Reports.Controllers
{
    public partial class ReportController : ApiController
    {
        /// <summary>
        /// Export in excel report of scientists' domains by faculty
        /// </summary>
        [Route("ScientistFacultyDomains")]
        [HttpGet]
        public async Task<HttpResponseMessage> ExportScientistFacultyDomain()
        {
            // The query is awaited before any response exists, so a failing query throws from the
            // action itself rather than producing a partial download.
            var result = await processorReport.GetScientistFakeDomainReport();

            // Request.CreateResponse uses the request's context; the status stays at its default
            // and only the content and headers are set below.
            HttpResponseMessage response = Request.CreateResponse();
            // The lambda does not run here: the host calls it once it starts writing the body,
            // which is after this action has returned the response.
            response.Content = new PushStreamContent(async (outputStream, httpContent, transportContent) =>
            {
                // Disposing the output stream is what tells PushStreamContent the body is
                // complete; without it the client would wait for more data.
                using (outputStream)
                {
                    // Any exception thrown here happens after the response headers have gone out,
                    // so the status code can no longer change and the client receives a cut-off
                    // file.
                    await processorReport.ExportScientist(result,
                            e => new ExcelTableTupleReportDto
                            {
                                CellItem = e.RowNumber,
                                ColumnName = "№"
                            },
                            e => new ExcelTableTupleReportDto
                            {
                                CellItem = e.ScientistName,
                                ColumnName = "Име на учен"
                            },
                            e => new ExcelTableTupleReportDto
                            {
                                CellItem = e.CurrentDepartmentName,
                                ColumnName = "Научно звено"
                            },
                            e => new ExcelTableTupleReportDto
                            {
                                CellItem = e.FacultyName,
                                ColumnName = "Факултет"
                            },
                            e => new ExcelTableTupleReportDto
                            {
                                CellItem = e.Domains,
                                ColumnName = "Научни области"
                            }
                        ).CopyToAsync(outputStream);
                }
            },
            new MediaTypeHeaderValue("application/vnd.ms-excel"));

            // ContentDisposition lives on the content's headers, so it can only be set after
            // Content is assigned; setting it earlier would dereference a null Content.
            response.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment")
            {
                FileName = $"Научни области в разрез факултет {DateTime.Today.ToString("yyyy-MM-dd")}.xlsx"
            };

            // The response returns before any bytes are produced; the body is generated when the
            // host invokes the push callback.
            return response;
        }

        /// <summary>
        /// Export in excel report in all researcher's publication
        /// </summary>
        [Route("ScientistPublication")]
        [HttpGet]
        public async Task<HttpResponseMessage> ExportScientistPublication()
        {
            // The data is loaded in full before streaming begins, as in the faculty-domain export.
            var result = await processorReport.GetScientistPublication();

            // Built the same way as the other exports, with only the content and its headers
            // filled in.
            HttpResponseMessage response = Request.CreateResponse();
            // Again deferred until the host writes the body, so result is captured by the closure
            // and read at that point.
            response.Content = new PushStreamContent(async (outputStream, httpContent, transportContent) =>
            {
                // The stream is closed when the copy finishes or fails, which ends the response
                // either way.
                using (outputStream)
                {
                    // This report has no row-number column; seven selectors map each publication
                    // row to its cells.
                    await processorReport.ExportScientist(result,
                            e => new ExcelTableTupleReportDto
                            {
                                CellItem = e.Name,
                                ColumnName = "Име на учен"
                            },
                            e => new ExcelTableTupleReportDto
                            {
                                CellItem = e.PublicationTypeName,
                                ColumnName = "Вид на публикация"
                            },
                            e => new ExcelTableTupleReportDto
                            {
                                CellItem = e.OriginalTitle,
                                ColumnName = "Оригинално заглавие"
                            },
                            e => new ExcelTableTupleReportDto
                            {
                                CellItem = e.Year,
                                ColumnName = "Година на издаване"
                            },
                            e => new ExcelTableTupleReportDto
                            {
                                CellItem = e.Edition,
                                ColumnName = "Издателски данни"
                            },
                            e => new ExcelTableTupleReportDto
                            {
                                CellItem = e.PublicationIndex,
                                ColumnName = "Инф. бази данни, в които е реферирана/индексирана публикацията"
                            },
                            e => new ExcelTableTupleReportDto
                            {
                                CellItem = e.CoAuthors,
                                ColumnName = "Съавтори"
                            }
                        ).CopyToAsync(outputStream);
                }
            },
            new MediaTypeHeaderValue("application/vnd.ms-excel"));

            // DateTime.Today uses the server's local date, formatted as a four-digit year, then
            // month, then day, each separated by hyphens.
            response.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment")
            {
                FileName = $"Научни публикации {DateTime.Today.ToString("yyyy-MM-dd")}.xlsx"
            };

            // Returned before streaming, like the other two endpoints.
            return response;
        }

        /// <summary>
        /// Export in excel report of publication counts by institution and research area
        /// </summary>
        [Route("ScientistPublicationResearchArea")]
        [HttpGet]
        public async Task<HttpResponseMessage> ExportScientistPublicationResearchArea()
        {
            // Loads the rows with publication counts before the response is built.
            var result = await processorReport.GetScientistPublicationResearchArea();

            // Same response setup as the two exports above.
            HttpResponseMessage response = Request.CreateResponse();
            // The closure captures result, so the data stays alive until the deferred write
            // completes.
            response.Content = new PushStreamContent(async (outputStream, httpContent, transportContent) =>
            {
                // Disposing here completes the pushed content.
                using (outputStream)
                {
                    // Four selectors produce the columns: row number, institution, research area
                    // and publication count.
                    await processorReport.ExportScientist(result,
                            e => new ExcelTableTupleReportDto
                            {
                                CellItem = e.RowNumber,
                                ColumnName = "№"
                            },
                            e => new ExcelTableTupleReportDto
                            {
                                CellItem = e.InstitutionName,
                                ColumnName = "Организация/ВУЗ"
                            },
                            e => new ExcelTableTupleReportDto
                            {
                                CellItem = e.ResearchAreaName,
                                ColumnName = "Професионално направление"
                            },
                            e => new ExcelTableTupleReportDto
                            {
                                CellItem = e.PublicationCount,
                                ColumnName = "Бр. научни публикации"
                            }
                        ).CopyToAsync(outputStream);
                }
            },
            new MediaTypeHeaderValue("application/vnd.ms-excel"));

            // Set after Content is assigned, as its headers require.
            response.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment")
            {
                FileName = $"Научни публикации по професионални направления {DateTime.Today.ToString("yyyy-MM-dd")}.xlsx"
            };

            // The spreadsheet body is produced only later, when the host runs the push callback.
            return response;
        }
    }
}
