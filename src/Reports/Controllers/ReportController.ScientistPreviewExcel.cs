/*
 * Two GET endpoints that turn scientist preview report data into a downloadable Excel workbook.
 * Each first awaits the report service and then returns a 200 response whose body is a
 * PushStreamContent callback. When the body is written, ExcelProcessorReport.ExportScientist
 * receives the rows plus an array of expression trees, each mapping one row to a column header and
 * a cell value, and the stream it returns is copied into the response. Both actions set the same
 * spreadsheet content type and a timestamped attachment name. The second action can also narrow
 * its rows by application type before export.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Web.Http;
using LanriZa.Common.Extensions;
using LanriZa.Reports.Dtos;
using LanriZa.Reports.Services.Implementations;

namespace LanriZa.Reports.Controllers
{
    public partial class ReportController : ApiController
    {
        /// <summary>
        /// Exports the faculty-level preview, which has three text columns per row. The filter is
        /// bound from the query string, and the service result is passed to the exporter unchanged.
        /// </summary>
        [Route("ExportScientistPreviewFacultyToExcel")]
        [HttpGet]
        public async Task<HttpResponseMessage> ExportScientistPreviewFacultyToExcel([FromUri] ScientistPreviewFacultyFilterDto filter)
        {
            // The processor is created before the callback and captured by it, so it is only used
            // when the response body is serialized, after this method has returned.
            ExcelProcessorReport processorReport = new ExcelProcessorReport();
            // The query is awaited before the response is built. Any failure here surfaces as an
            // ordinary action exception rather than a broken download.
            var result = await scientistPreviewReportService.ScientistPreviewFacultyReport(filter);

            // The OK status is fixed here, before any workbook bytes exist. Building the sheet
            // happens later, inside the body callback.
            var response = new HttpResponseMessage(System.Net.HttpStatusCode.OK)
            {
                Content = new PushStreamContent((async (outputStream, httpContent, transportContent) =>
                {
                    // Disposing the output stream is how PushStreamContent learns the body is
                    // complete. Without this using block the client would wait for more data.
                    using (outputStream)
                    {
                        // The await covers CopyToAsync on whatever ExportScientist returns, so
                        // that return value must expose CopyToAsync. The expressions are passed as
                        // trees rather than compiled delegates, which leaves the exporter free to
                        // inspect or compile them. Each tree produces one ExcelTableTupleReportDto
                        // holding a header text and the row's value for that column.
                        await processorReport.ExportScientist(result, new Expression<Func<ScientistPreviewFacultyExportDto, ExcelTableTupleReportDto>>[]
                        {
                            (e =>
                                new ExcelTableTupleReportDto
                                {
                                    CellItem = e.OrganizationName,
                                    ColumnName = "Организация/Факултет"
                                }),
                            (e =>
                                new ExcelTableTupleReportDto
                                {
                                    CellItem = e.ScientistName,
                                    ColumnName = "Име на учен"
                                }),
                            (e =>
                                new ExcelTableTupleReportDto
                                {
                                    CellItem = e.ScientistNameAlt,
                                    ColumnName = "Име на учен - на английски"
                                })
                        }).CopyToAsync(outputStream);
                    }
                }))
            };

            // This is the standard MIME type for Office Open XML workbooks (.xlsx).
            var mimeType =
                "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
            // The header is set on the content object because content headers such as Content-Type
            // belong to HttpContent, not to the response itself.
            response.Content.Headers.ContentType = new MediaTypeHeaderValue(mimeType);
            // The attachment disposition makes browsers save the workbook instead of displaying
            // it. The name uses local server time at minute precision, so a call at 14:05 ends in
            // -14-05.xlsx, and two downloads in the same minute get identical names.
            response.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment")
            {
                FileName = $"Scientist{DateTime.Now.ToString("yyyyMMdd-HH-mm")}.xlsx"
            };

            // The response is returned while the body is still unwritten. The callback runs when
            // the host serializes the content.
            return response;
        }

        /// <summary>
        /// Exports the research-area preview, with many numeric and descriptive columns per row.
        /// Rows come from result.List and may be narrowed by application type first.
        /// </summary>
        [Route("ExportScientistPreviewFacultyResearchAreaToExcel")]
        [HttpGet]
        public async Task<HttpResponseMessage> ExportScientistPreviewFacultyResearchAreaToExcel([FromUri] ScientistPreviewFacultyResearchAreaFilterDto filter)
        {
            // Only the List property of the service result is exported. The rest of the result
            // object is ignored by this action.
            var result = await scientistPreviewReportService.ScientistPreviewFacultyResearchAreaReport(filter);
            // The list is held in a local variable typed as ICollection so the callback can
            // replace it with the filtered collection.
            ICollection<ScientistPreviewFacultyResearchAreaReportDto> reportList = result.List;

            // As in the faculty export, status and headers are prepared now, and all row work is
            // deferred into the body callback.
            var response = new HttpResponseMessage(System.Net.HttpStatusCode.OK)
            {
                Content = new PushStreamContent((async (outputStream, httpContent, transportContent) =>
                {
                    // Closing the stream on exit ends the pushed response body.
                    using (outputStream)
                    {
                        // AppType.NotDefined means no narrowing: every row from the service is
                        // exported. Any other value swaps the list for FilterResults' output. That
                        // work runs inside the callback, so it happens at body-write time, reading
                        // the captured filter.
                        if (filter.AppType != AppType.NotDefined)
                        {
                            // Reassigning the captured variable also changes the list the exporter
                            // sees on the next statement.
                            reportList = FilterResults(filter, reportList);
                        }

                        // Here the processor is created inside the callback, so a fresh instance
                        // serves each body write.
                        ExcelProcessorReport processorReport = new ExcelProcessorReport();
                        // Every column wraps its value in an interpolated string, so numbers,
                        // booleans and enums all reach the exporter as text. For example, the
                        // first count column adds two counts before formatting: 3 and 4 become
                        // "7". The monographs and catalogues column sums four counts and divides
                        // by two, so 2, 1, 1 and 0 give "2". The two professional-direction and
                        // subject-area columns go through GetDescription rather than the raw
                        // value.
                        await processorReport.ExportScientist(
                            reportList, new Expression<Func<ScientistPreviewFacultyResearchAreaReportDto,
                            ExcelTableTupleReportDto>>[]{
                            (e =>
                                new ExcelTableTupleReportDto
                                {
                                    CellItem = $"{e.ScientificArea}",
                                    ColumnName = "Научна област"
                                }
                            ),
                            (e =>
                                new ExcelTableTupleReportDto
                                {
                                    CellItem = $"{e.KwaGroupKey.GetDescription()}",
                                    ColumnName = "Професионално направление"
                                }
                            ),
                            (e =>
                                new ExcelTableTupleReportDto
                                {
                                    CellItem = $"{e.ScientificSubArea.GetDescription()}",
                                    ColumnName = "Научна област по ОС-2011 (WoS&Scopus)"
                                }
                            ),
                            (e =>
                                new ExcelTableTupleReportDto
                                {
                                    CellItem = $"{e.Rnf}",
                                    ColumnName = "РНФ"
                                }
                            ),
                            (e =>
                                new ExcelTableTupleReportDto
                                {
                                    CellItem = $"{e.ResearchArea}",
                                    ColumnName = "Област на науката"
                                }
                            ),
                            (e =>
                                new ExcelTableTupleReportDto
                                {
                                    CellItem = $"{e.CnNoCitationsJournal+e.CnFullReportedPeerJournal}",
                                    ColumnName = "Научни публикации/реф. и непреподавани (брой)"
                                }
                            ),
                            (e =>
                                new ExcelTableTupleReportDto
                                {
                                    CellItem = $"{e.CnMonographicInterBookOllowTeach}",
                                    ColumnName = "Студии/монографии/преп.  учебници (брой)."
                                }
                            ),
                            (e =>
                                new ExcelTableTupleReportDto
                                {
                                    CellItem = $"{e.Participants}",
                                    ColumnName = "Участници"
                                }
                            ),
                            (e =>
                                new ExcelTableTupleReportDto
                                {
                                    CellItem = $"{e.CnPatent}",
                                    ColumnName = "Патенти"
                                }
                            ),
                            (e =>
                                new ExcelTableTupleReportDto
                                {
                                    CellItem = $"{(e.CnMonographicInterBookPublished+e.CnCatalog+e.CnManuscript+e.CnArt)/2}",
                                    ColumnName = "Издание на учебници , монографии, каталози, авторски продукти"
                                }
                            ),
                            (e =>
                                new ExcelTableTupleReportDto
                                {
                                    CellItem = $"{e.CnHIndexScopusCount}",
                                    ColumnName = "Хирш индекс - Scopus"
                                }
                            ),
                            (e =>
                                new ExcelTableTupleReportDto
                                {
                                    CellItem = $"{e.CnHIndexWosCount}",
                                    ColumnName = "Хирш индекс - WoS"
                                }
                            ),
                            (e =>
                                new ExcelTableTupleReportDto
                                {
                                    CellItem = $"{e.InProgressCommonAppByYear}",
                                    ColumnName = "Заявления в сесия за компл. финанс. от НИФ за 2020г."
                                }
                            ),
                            (e =>
                                new ExcelTableTupleReportDto
                                {
                                    CellItem = $"{e.RejectedCommonAppByYear}",
                                    ColumnName = "Откази за комплексно финансиране от НИФ за 2020г."
                                }
                            ),
                            (e =>
                                new ExcelTableTupleReportDto
                                {
                                    CellItem = $"{e.FinishedCommonAppByYear}",
                                    ColumnName = "Приключили проекти за компл.финанс. през 2020г."
                                }
                            ),
                            (e =>
                                new ExcelTableTupleReportDto
                                {
                                    CellItem = $"{e.InProgressSnfAppByYear}",
                                    ColumnName = "Заявления в сесия за финанс.от НСФ (небюдж.) за 2020г."
                                }
                            ),
                            (e =>
                                new ExcelTableTupleReportDto
                                {
                                    CellItem = $"{e.RejectedSnfAppByYear}",
                                    ColumnName = "Откази от финансиране от НСФ (небюдж.) за 2020г."
                                }
                            ),
                            (e =>
                                new ExcelTableTupleReportDto
                                {
                                    CellItem = $"{e.FinishedSnfAppByYear}",
                                    ColumnName = "Приключили проекти за финанс. от НСФ (небюдж.) през 2020г."
                                }
                            ),
                            (e =>
                                new ExcelTableTupleReportDto
                                {
                                    CellItem = $"{e.InProgressRgAppByYear}",
                                    ColumnName = "Заявления в сесия за финанс.от НСФ (бюдж.) за 2020г."
                                }
                            ),
                            (e =>
                                new ExcelTableTupleReportDto
                                {
                                    CellItem = $"{e.RejectedRgAppByYear}",
                                    ColumnName = "Откази от финансиране от НСФ (бюдж.) за 2020г."
                                }
                            ),
                            (e =>
                                new ExcelTableTupleReportDto
                                {
                                    CellItem = $"{e.FinishedRgAppByYear}",
                                    ColumnName = "Приключили проекти за финанс. от НСФ (бюдж.) през 2020г."
                                }
                            ),
                            (e =>
                                new ExcelTableTupleReportDto
                                {
                                    CellItem = $"{e.InProgressInfrastructureAppByYear}",
                                    ColumnName = "Заявления в сесия за финанс. по 3 инфрастр. проек.. при НИФ за 2020г. и НСФ за 2020г."
                                }
                            ),
                            (e =>
                                new ExcelTableTupleReportDto
                                {
                                    CellItem = $"{e.RejectedInfrastructureAppByYear}",
                                    ColumnName = "Откази от финанс. по 3 инфрастр. проек. при НИФ за 2020г. и НСФ за 2020г"
                                }
                            ),
                            (e =>
                                new ExcelTableTupleReportDto
                                {
                                    CellItem = $"{e.FinishedInfrastructureAppByYear}",
                                    ColumnName = "Приключили проекти за финанс. по 3 инфрастр. проек. при НИФ за 2020г. и НСФ за 2020г."
                                }
                            ),
                            (e =>
                                new ExcelTableTupleReportDto
                                {
                                    CellItem = $"{e.HasCharacterEvaluationInCybele}",
                                    ColumnName = "Учен положил характ. оценка в Cybele"
                                }
                            ),
                        }).CopyToAsync(outputStream);
                    }
                }))
            };

            // This uses the same workbook MIME type as the faculty export, written inline instead
            // of through a local variable.
            response.Content.Headers.ContentType = new MediaTypeHeaderValue("application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
            // The file name follows the same Scientist plus minute-precision timestamp pattern as
            // the faculty export. The two downloads cannot be told apart by name.
            response.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment")
            {
                FileName = $"Scientist{DateTime.Now.ToString("yyyyMMdd-HH-mm")}.xlsx"
            };
            // The caller receives headers and status immediately. Filtering, sheet generation and
            // copying happen only while the body streams.
            return response;
        }
    }
}
