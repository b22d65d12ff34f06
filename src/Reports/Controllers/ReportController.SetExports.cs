/*
 * Serves spreadsheet downloads built from report rows, plus an SMS endpoint that returns a result
 * with zero counts. Each export endpoint loads its rows from publicationReportService when the
 * request arrives. It then gives the response a PushStreamContent callback that runs later, while
 * the host writes the body. The callback filters the rows, passes them with one selector per
 * column to an ExcelProcessorReport, and copies the stream that comes back into the response.
 * Content headers are set afterwards so the client saves the body as an .xlsx attachment.
 */
using LanriZa.Reports.Dtos;
using LanriZa.Reports.Viewmodels;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;

namespace LanriZa.Reports.Controllers
{
    public partial class ReportController : ApiController
    {
        [HttpPost]
        [Route("{setId}/SendSms")]
        public SmsResult SendToSms(Guid setId, [FromBody] MessageOutputViewModel message)
        {
            // Both counters are set to zero here, and nothing changes them before the result is
            // returned.
            var result = new SmsResult() {
                Winner = 0,
                Faulded = 0
            };
            return result;
        }

        [HttpGet]
        [Route("{setId}/ExportPublication")]
        public HttpResponseMessage ExportToExcel(Guid setId)
        {
            // The report rows are fetched now, while the request is handled; the filter further
            // down only runs when the body is written.
            var result = publicationReportService.GetPublicationReport();
            // Each request gets its own processor, which the push callback captures and uses after
            // this method has already returned the response.
            var processorReport = new ExcelProcessorReport();
            HttpResponseMessage response = Request.CreateResponse(HttpStatusCode.OK);

            // The cast picks the Task-returning PushStreamContent constructor, so the async lambda
            // is awaited. As a plain Action it would compile to async void, and the body would not
            // wait for the copy to finish.
            response.Content = new PushStreamContent((Func<Stream, HttpContent, TransportContext, Task>)(async (outputStream, httpContent, transportContent) =>
            {
                // Disposing outputStream is what ends the response body, so it must wrap the whole
                // copy. Rows with PublicationCount 0 are dropped lazily when the processor
                // enumerates them; a row with a count of 3 is exported. Each selector turns a row
                // into one cell value paired with its column header.
                using (outputStream)
                    await processorReport.ExportPublications<PublicationReportDto, ExcelTableTupleReportDto>(result.Where(e => e.PublicationCount > 0),
                        v => new ExcelTableTupleReportDto() { CellItem = v.OrganizationName, ColumnName = "Организация" },
                        v => new ExcelTableTupleReportDto() { CellItem = v.ScientistCount, ColumnName = "Общ брой учени" },
                        v => new ExcelTableTupleReportDto() { CellItem = v.PublicationScopusCount, ColumnName = "Scopus" },
                        v => new ExcelTableTupleReportDto() { CellItem = v.PublicationWosCount, ColumnName = "Wos" },
                        v => new ExcelTableTupleReportDto() { CellItem = v.PublicationScopusSjrMedianCount, ColumnName = "Scopus - SjrMedian" },
                        v => new ExcelTableTupleReportDto() { CellItem = v.PublicationScopusSjrQ1Count, ColumnName = "Scopus - SjrQ1" },
                        v => new ExcelTableTupleReportDto() { CellItem = v.PublicationScopusSjrQ2Count, ColumnName = "Scopus - SjrQ2" },
                        v => new ExcelTableTupleReportDto() { CellItem = v.PublicationScopusSjrQ3Count, ColumnName = "Scopus - SjrQ3" },
                        v => new ExcelTableTupleReportDto() { CellItem = v.PublicationScopusSjrQ4Count, ColumnName = "Scopus - SjrQ4" },
                        v => new ExcelTableTupleReportDto() { CellItem = v.PublicationScopusSNIPMedianCount, ColumnName = "Scopus - SNIPMedian" },
                        v => new ExcelTableTupleReportDto() { CellItem = v.PublicationScopusSNIPQ1Count, ColumnName = "Scopus - SNIPQ1" },
                        v => new ExcelTableTupleReportDto() { CellItem = v.PublicationScopusSNIPQ2Count, ColumnName = "Scopus - SNIPQ2" },
                        v => new ExcelTableTupleReportDto() { CellItem = v.PublicationScopusSNIPQ3Count, ColumnName = "Scopus - SNIPQ3" },
                        v => new ExcelTableTupleReportDto() { CellItem = v.PublicationScopusSNIPQ4Count, ColumnName = "Scopus - SNIPQ4" },
                        v => new ExcelTableTupleReportDto() { CellItem = v.PublicationWosAIS, ColumnName = "Wos - AIS" },
                        v => new ExcelTableTupleReportDto() { CellItem = v.PublicationWosAIH, ColumnName = "Wos - AIH" },
                        v => new ExcelTableTupleReportDto() { CellItem = v.PublicationWosESCI, ColumnName = "Wos - ESCI" },
                        v => new ExcelTableTupleReportDto() { CellItem = v.PublicationWosCCR, ColumnName = "Wos - CCR" },
                        v => new ExcelTableTupleReportDto() { CellItem = v.PublicationWosSCIE, ColumnName = "Wos - SCIE" },
                        v => new ExcelTableTupleReportDto() { CellItem = v.PublicationWosSSCI, ColumnName = "Wos - SSCI" },
                        v => new ExcelTableTupleReportDto() { CellItem = v.PublicationWosAHCI, ColumnName = "Wos - AHCI" }).CopyToAsync(outputStream);
            }));
            // The content headers can only be set after Content has been assigned, because they
            // belong to that content object.
            response.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            // With an "attachment" disposition, browsers save the body as a file instead of
            // showing it.
            response.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment");
            // This name is only what the client suggests when saving; the bytes come from the
            // processor.
            response.Content.Headers.ContentDisposition.FileName = "Publication-stats.xlsx";
            return response;
        }

        [HttpGet]
        [Route("{setId}/ExportScientist")]
        public HttpResponseMessage ExportToExcelScientist(Guid setId)
        {
            // The same pattern as the publication export, but the rows come from the scientist
            // report query, which runs here when the request arrives.
            var result = publicationReportService.GetScientistReport();
            var processorReport = new ExcelProcessorReport();
            HttpResponseMessage response = Request.CreateResponse(HttpStatusCode.OK);

            // The cast again selects the awaited Task overload, so the response body stays open
            // until the copy completes.
            response.Content = new PushStreamContent((Func<Stream, HttpContent, TransportContext, Task>)(async (outputStream, httpContent, transportContent) =>
            {
                // Only organisations with ScientistCount above 0 are exported, and this filter
                // runs when the processor enumerates the rows. Disposing outputStream after the
                // copy closes the response. There are twelve selectors, each pairing one field
                // with a header.
                using (outputStream)
                    await processorReport.ExportScientist<ScientistReportDto, ExcelTableTupleReportDto>(result.Where(e => e.ScientistCount > 0),
                        v => new ExcelTableTupleReportDto() { CellItem = v.OrganizationName, ColumnName = "Организация" },
                        v => new ExcelTableTupleReportDto() { CellItem = v.ScientistCount, ColumnName = "Общ брой учени" },
                        v => new ExcelTableTupleReportDto() { CellItem = v.ScientistWithoutContract, ColumnName = "Общ брой учени на АД" },
                        v => new ExcelTableTupleReportDto() { CellItem = v.ScientistProfessorCount, ColumnName = "Учени на АД - Професори" },
                        v => new ExcelTableTupleReportDto() { CellItem = v.ScientistDocentCount, ColumnName = "Учени на АД - Доценти" },
                        v => new ExcelTableTupleReportDto() { CellItem = v.ScientistChiefAssistantCount, ColumnName = "Учени на АД - Главни асистенти" },
                        v => new ExcelTableTupleReportDto() { CellItem = v.ScientistAssistantCount, ColumnName = "Учени на АД - Асистенти" },
                        v => new ExcelTableTupleReportDto() { CellItem = v.ScientistWithoutTitleCount, ColumnName = "Учени на АД - Друго" },
                        v => new ExcelTableTupleReportDto() { CellItem = v.ScientistWithContract, ColumnName = "Учени на ТД" },
                        v => new ExcelTableTupleReportDto() { CellItem = v.DoctorCount, ColumnName = "Доктори" },
                        v => new ExcelTableTupleReportDto() { CellItem = v.DoctorOfScienceCount, ColumnName = "Доктори на науките" },
                        v => new ExcelTableTupleReportDto() { CellItem = v.PublicationCount, ColumnName = "Публикации" }
                    ).CopyToAsync(outputStream);
            }));
            // The generic binary type makes the client download the body instead of rendering it.
            response.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            response.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment");
            // This file name separates the scientist download from the publication one.
            response.Content.Headers.ContentDisposition.FileName = "Scientist-stats.xlsx";
            return response;
        }
    }
}
