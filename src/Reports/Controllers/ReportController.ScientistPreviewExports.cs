/*
 * Builds Excel exports of scientist reports as HTTP POST endpoints on the report controller. Each
 * action checks the internal-user permission, records an action workflow note and, for public
 * users, overwrites the filter's organization lots with those linked to the caller. It then loads
 * data from a report service and reshapes it where the sheet needs a flat row list. The shared
 * excel processor streams the workbook into the response through PushStreamContent. The controller
 * fields it relies on (context, userContext, the services and excelProcessor) are used in that
 * order: permission, log, filter, query, export.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web.Http;
using LanriZa.Reports.Dtos;
using LanriZa.Reports.Services;
using LanriZa.Reports.Enums;
using LanriZa.Infrastructure.ExcelProcessor;
using System.Net;
using OfficeOpenXml.Style;
using LanriZa.Infrastructure.Permissions;
using LanriZa.ActionWorkflows.Services;
using LanriZa.Infrastructure.OAuth;
using LanriZa.ActionWorkflows.Models;

namespace LanriZa.Reports.Controllers
{
    public partial class ReportController : ApiController
    {
        [Route("ScientistPreviewFacultyExport")]
        [HttpPost]
        public IHttpActionResult ScientistPreviewFacultyExport(ScientistPreviewFacultyFilterDto filter)
        {
            // The permission check comes before the workflow note and the data query, so it is
            // evaluated for every request before any report work starts.
            this.permissionVerificator.VerifyIfInternalUser("registerRnd#read");
            // Creates an audit entry whose note names this export; it is written before the data
            // is read.
            var aw = new ActionWorkflow() { Note = "Report:ScientistPreviewFacultyExport: Експорт на справка за учени по факултети" };
            this.actionWorkflowService.Create(aw);
            if (this.userContext.IsPublicUser)
            {
                // Replaces any client-supplied OrganizationLotIds with the lot ids that
                // OrganizationLotUsers links to the current user, so a public user's report is
                // limited to those lots.
                filter.OrganizationLotIds = context.OrganizationLotUsers.Where(t => t.UserId == userContext.UserId).Select(e => e.LotId).ToList();
            }
            var tempData = this.scientistPreviewFacultyReportService.GetScientistPreviewFacultyReport(context, filter);
            // Flattens the organization hierarchy into one row list for a single-sheet export.
            // Example: organization A with scientists s1 and s2 and faculty F with scientist s3
            // gives five rows: A, s1, s2, F, s3.
            var result = new List<ScientistPreviewFacultyExportDto>();
            foreach (var item in tempData)
            {
                // A header row carries only OrganizationName; the scientist columns stay empty.
                result.Add(new ScientistPreviewFacultyExportDto() { OrganizationName = item.OrganizationName });

                foreach (var scientist in item.Scientists)
                {
                    result.Add(new ScientistPreviewFacultyExportDto() { ScientistName = scientist.ScientistName, ScientistNameAlt = scientist.ScientistNameAlt });
                }

                foreach (var faculty in item.Faculties)
                {
                    // The faculty name goes into OrganizationName so faculty header rows share the
                    // organization column.
                    result.Add(new ScientistPreviewFacultyExportDto() { OrganizationName = faculty.FacultyName });

                    foreach (var scientist in faculty.Scientists)
                    {
                        result.Add(new ScientistPreviewFacultyExportDto() { ScientistName = scientist.ScientistName, ScientistNameAlt = scientist.ScientistNameAlt });
                    }
                }
            }

            var message = new HttpResponseMessage(HttpStatusCode.OK);
            // PushStreamContent runs this callback only when the response body is written, so the
            // workbook is built from the captured result at send time. Disposing outputStream
            // through using ends the response body; until it is closed the client keeps waiting
            // for more content.
            message.Content = new PushStreamContent(async (outputStream, httpContent, transportContent) =>
            {
                using (outputStream)
                {
                    await excelProcessor.Export(result).CopyToAsync(outputStream);
                }
            });
            // The next three lines set the content type, an inline disposition and the suggested
            // file name Reports.xlsx.
            message.Content.Headers.ContentType = new MediaTypeHeaderValue("application/vnd.ms-excel");
            message.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("inline");
            message.Content.Headers.ContentDisposition.FileName = "Reports.xlsx";
            return ResponseMessage(message);
        }

        [Route("ScientistPreviewFacultyResearchAreaExport")]
        [HttpPost]
        public IHttpActionResult ScientistPreviewFacultyResearchAreaExport(ScientistPreviewFacultyResearchAreaFilterDto filter)
        {
            this.permissionVerificator.VerifyIfInternalUser("registerRnd#read");
            var aw = new ActionWorkflow() { Note = "Report:ScientistPreviewFacultyExport: Експорт на справка за учени по факултети с професионално направление" };
            this.actionWorkflowService.Create(aw);
            if (this.userContext.IsPublicUser)
            {
                filter.OrganizationLotIds = context.OrganizationLotUsers.Where(t => t.UserId == userContext.UserId).Select(e => e.LotId).ToList();
            }
            // The service result is exported as returned, with no reshaping into header and detail
            // rows.
            var result = this.scientistPreviewFacultyResearchAreaReportService.GetScientistPreviewFacultyResearchAreaReport(context, filter);

            var message = new HttpResponseMessage(HttpStatusCode.OK);
            message.Content = new PushStreamContent(async (outputStream, httpContent, transportContent) =>
            {
                using (outputStream)
                {
                    await excelProcessor.Export(result).CopyToAsync(outputStream);
                }
            });
            message.Content.Headers.ContentType = new MediaTypeHeaderValue("application/vnd.ms-excel");
            message.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("inline");
            message.Content.Headers.ContentDisposition.FileName = "Reports.xlsx";
            return ResponseMessage(message);
        }

        [Route("ScientistPreviewFacultyResearchArea2SheetsExport")]
        [HttpPost]
        public IHttpActionResult ScientistPreviewFacultyResearchArea2SheetsExport(ScientistPreviewFacultyResearchAreaFilterDto filter)
        {
            this.permissionVerificator.VerifyIfInternalUser("registerRnd#read");

            var aw = new ActionWorkflow() { Note = "Report:ScientistPreviewFacultyExport: Експорт на справка за учени по факултети с професионално направление" };
            this.actionWorkflowService.Create(aw);
            if (this.userContext.IsPublicUser)
            {
                filter.OrganizationLotIds = context.OrganizationLotUsers.Where(t => t.UserId == userContext.UserId).Select(e => e.LotId).ToList();
            }

            // Both lists start empty, so when the client sets PartType neither query below runs
            // and both sheets get their items from empty input.
            ICollection<ScientistPreviewFacultyResearchAreaReportDto> resultAcademicRank = new List<ScientistPreviewFacultyResearchAreaReportDto>();
            ICollection<ScientistPreviewFacultyResearchAreaReportDto> resultAcademicDegree = new List<ScientistPreviewFacultyResearchAreaReportDto>();

            // When PartType is null, the same filter object is queried twice, once per part type.
            // PartType is reassigned between the calls, so their order decides which result fills
            // which list, and the filter is left set to AcademicDegree afterwards.
            if (filter.PartType is null)
            {
                filter.PartType = PartSearchReportTypeEnum.AcademicRank;
                resultAcademicRank = this.scientistPreviewFacultyResearchAreaReportService.GetScientistPreviewFacultyResearchAreaReport(context, filter);
                filter.PartType = PartSearchReportTypeEnum.AcademicDegree;
                resultAcademicDegree = this.scientistPreviewFacultyResearchAreaReportService.GetScientistPreviewFacultyResearchAreaReport(context, filter);
            }

            // Both sheets have the same six columns and differ only in the fifth column's header.
            // Each expression casts the row object to
            // ScientistPreviewFacultyResearchAreaExportDto, so GetItemsForExport has to yield that
            // type or the cast throws when a cell is built.
            var exportSheets = new List<ExportExcelMultiSheet<ExcelTableTupleReportDto>>()
            {
                new ExportExcelMultiSheet<ExcelTableTupleReportDto>()
                {
                    // The rank results feed this sheet and the degree results feed the next one.
                    SheetName = "Академични длъжности",
                    Items = this.scientistPreviewFacultyResearchAreaReportService.GetItemsForExport(resultAcademicRank).Cast<object>().ToList(),
                    Expressions = new List<System.Linq.Expressions.Expression<Func<object, ExcelTableTupleReportDto>>>
                    {
                        (e) => new ExcelTableTupleReportDto() { CellItem = ((ScientistPreviewFacultyResearchAreaExportDto)e).OrganizationName, ColumnName = "Организация" },
                        (e) => new ExcelTableTupleReportDto() { CellItem = ((ScientistPreviewFacultyResearchAreaExportDto)e).FacultyName, ColumnName = "Факултет" },
                        (e) => new ExcelTableTupleReportDto() { CellItem = ((ScientistPreviewFacultyResearchAreaExportDto)e).ScientistName, ColumnName = "Име на учен" },
                        (e) => new ExcelTableTupleReportDto() { CellItem = ((ScientistPreviewFacultyResearchAreaExportDto)e).ScientistNameAlt, ColumnName = "Име на учен - на английски" },
                        (e) => new ExcelTableTupleReportDto() { CellItem = ((ScientistPreviewFacultyResearchAreaExportDto)e).AcademicRankDegreeName, ColumnName = "Академична длъжност / Посочена е само последната академична длъжност към организацията / " },
                        (e) => new ExcelTableTupleReportDto() { CellItem = ((ScientistPreviewFacultyResearchAreaExportDto)e).AcademicRankDegreeResearchAreaName, ColumnName = "Професионално направление" }
                    }
                },
                new ExportExcelMultiSheet<ExcelTableTupleReportDto>()
                {
                    SheetName = "Научни степени",
                    Items = this.scientistPreviewFacultyResearchAreaReportService.GetItemsForExport(resultAcademicDegree).Cast<object>().ToList(),
                    Expressions = new List<System.Linq.Expressions.Expression<Func<object, ExcelTableTupleReportDto>>>
                    {
                        (e) => new ExcelTableTupleReportDto() { CellItem = ((ScientistPreviewFacultyResearchAreaExportDto)e).OrganizationName, ColumnName = "Организация" },
                        (e) => new ExcelTableTupleReportDto() { CellItem = ((ScientistPreviewFacultyResearchAreaExportDto)e).FacultyName, ColumnName = "Факултет" },
                        (e) => new ExcelTableTupleReportDto() { CellItem = ((ScientistPreviewFacultyResearchAreaExportDto)e).ScientistName, ColumnName = "Име на учен" },
                        (e) => new ExcelTableTupleReportDto() { CellItem = ((ScientistPreviewFacultyResearchAreaExportDto)e).ScientistNameAlt, ColumnName = "Име на учен - на английски" },
                        (e) => new ExcelTableTupleReportDto() { CellItem = ((ScientistPreviewFacultyResearchAreaExportDto)e).AcademicRankDegreeName, ColumnName = "Научна степен / Посочена е само най-високата научна степен към организацията / " },
                        (e) => new ExcelTableTupleReportDto() { CellItem = ((ScientistPreviewFacultyResearchAreaExportDto)e).AcademicRankDegreeResearchAreaName, ColumnName = "Професионално направление" }
                    }
                }
            };

            var message = new HttpResponseMessage(HttpStatusCode.OK);
            message.Content = new PushStreamContent(async (outputStream, httpContent, transportContent) =>
            {
                using (outputStream)
                {
                    // ExportMultiSheet writes one worksheet per entry of exportSheets, using each
                    // entry's expressions as its columns.
                    await excelProcessor.ExportMultiSheet(exportSheets).CopyToAsync(outputStream);
                }
            });
            message.Content.Headers.ContentType = new MediaTypeHeaderValue("application/vnd.ms-excel");
            message.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("inline");
            message.Content.Headers.ContentDisposition.FileName = "Reports.xlsx";
            return ResponseMessage(message);
        }

        [Route("ScientistAcademicTitleExport")]
        [HttpPost]
        public IHttpActionResult ScientistAcademicTitleExport(ScientistAcademicTitleReportFilterDto filter)
        {
            this.permissionVerificator.VerifyIfInternalUser("registerRnd#read");

            var aw = new ActionWorkflow() { Note = "Report:ScientistAcademicTitleExport: Експорт на справка за учени - йерархична (МОН)" };
            this.actionWorkflowService.Create(aw);
            if (this.userContext.IsPublicUser)
            {
                filter.OrganizationLotIds = context.OrganizationLotUsers.Where(t => t.UserId == userContext.UserId).Select(e => e.LotId).ToList();
            }
            // ToList materializes the report so rows can be inserted into it below.
            var result = this.scientistAcademicTitleReportService.GetScientistAcademicTitleReport(context, filter).ToList();

            // Organizations are numbered from the end down, so the first organization ends up with
            // OrderNumber 1 and the last with the original count.
            int facultiesLength = result.Count;
            // Enumerable.Reverse buffers the list before yielding, so inserting rows into result
            // during the loop does not disturb the enumeration. Walking from the end also means
            // inserts after one organization never shift the organizations still to be visited,
            // which all sit before it.
            foreach (var item in result.Reverse<ScientistAcademicTitleDto>())
            {
                item.OrderNumber = facultiesLength;
                item.BoldExcelField = true;
                // The faculty rows go directly after their organization's row.
                int currentFacultyPosition = result.IndexOf(item) + 1;

                // Faculties are taken in reverse and each is inserted at the same position, which
                // leaves them in their original order. Example: organizations A (faculties f1, f2)
                // and B (f3). B is handled first: [A, B, f3]. Then A: f2 goes in at index 1, then
                // f1 at index 1, giving [A, f1, f2, B, f3], with A numbered 1 and B numbered 2.
                foreach (var faculty in item.Faculties.Reverse<ScientistFacultyAcademicTitleDto>())
                {
                    // A faculty row copies the faculty's counts, is not bold and keeps the default
                    // OrderNumber, which tells it apart from the numbered bold organization rows.
                    result.Insert(currentFacultyPosition, new ScientistAcademicTitleDto()
                    {
                        BoldExcelField = false,
                        DoctorCount = faculty.DoctorCount,
                        DoctorOfScienceCount = faculty.DoctorOfScienceCount,
                        OrganizationName = faculty.OrganizationName,
                        PublicationCount = faculty.PublicationCount,
                        ScientistAssistantCount = faculty.ScientistAssistantCount,
                        ScientistChiefAssistantCount = faculty.ScientistChiefAssistantCount,
                        ScientistCount = faculty.ScientistCount,
                        ScientistDocentCount = faculty.ScientistDocentCount,
                        ScientistProfessorCount = faculty.ScientistProfessorCount,
                        ScientistWithContract = faculty.ScientistWithContract,
                        ScientistWithoutContract = faculty.ScientistWithoutContract,
                        ScientistWithoutTitleCount = faculty.ScientistWithoutTitleCount
                    });
                    // Removing each faculty once it is copied leaves every organization with an
                    // empty Faculties collection. The faculty data then exists only as the
                    // inserted rows; the buffered reverse keeps the removal from breaking the
                    // loop.
                    item.Faculties.Remove(faculty);
                }

                // The counter drops once per organization, not per faculty, so faculty rows do not
                // use up order numbers.
                facultiesLength--;
            }

            var message = new HttpResponseMessage(HttpStatusCode.OK);
            message.Content = new PushStreamContent(async (outputStream, httpContent, transportContent) =>
            {
                using (outputStream)
                {
                    // The exported list now holds organization rows followed by their faculty
                    // rows, in one sheet.
                    await excelProcessor.Export(result).CopyToAsync(outputStream);
                }
            });
            message.Content.Headers.ContentType = new MediaTypeHeaderValue("application/vnd.ms-excel");
            message.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("inline");
            message.Content.Headers.ContentDisposition.FileName = "Reports.xlsx";
            return ResponseMessage(message);
        }
    }
}
