/*
 * Serves an HTTP POST that exports a scientist report with academic titles and research areas as
 * an Excel workbook with two sheets. It checks the caller's permission, records an action workflow
 * entry, and restricts the filter to the caller's own organization lots when the caller is a
 * public user. It then runs the report service twice with the same filter, once for academic rank
 * and once for academic degree. It maps each result to a column layout and streams the generated
 * workbook in the response body.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web.Http;
using LanriZa.ActionWorkflows.Models;
using LanriZa.ActionWorkflows.Services;
using LanriZa.Infrastructure.ExcelProcessor;
using LanriZa.Infrastructure.OAuth;
using LanriZa.Infrastructure.Permissions;
using LanriZa.Reports.Dtos;
using LanriZa.Reports.Services;
using System.IO;

namespace LanriZa.Reports.Controllers
{
    public partial class ReportController : ApiController
    {
        /// <summary>
        /// The filter arrives in the POST body, and public users have their OrganizationLotIds
        /// replaced below.
        /// </summary>
        [Route("ScientistAcademicTitleResearchAreaExport")]
        [HttpPost]
        public IHttpActionResult ScientistAcademicTitleResearchAreaExport(ScientistAcademicTitleResearchAreaReportFilterDto filter)
        {
            // The permission check comes before anything else, so if it rejects the caller by
            // throwing, no workflow entry is created and no query runs.
            this.permissionVerificator.VerifyIfInternalUser("registerRnd#read");


            ActionWorkflow actionWorkflow = new ActionWorkflow() { Note = "Report:ScientistAcademicTitleExport: Експорт на справка за учени с ПН - йерархична (МОН)" };
            // The workflow entry is saved before any report data is read, so it is stored even if
            // a later query or the export fails.
            actionWorkflowService.Create(actionWorkflow);

            if (userContext.IsPublicUser)
            {
                // This overwrites any lot IDs the client sent with the lots linked to the current
                // user in OrganizationLotUsers. A public user can therefore only filter on their
                // own lots.
                filter.OrganizationLotIds = context.OrganizationLotUsers.Where(t => t.UserId == userContext.UserId).Select(e => e.LotId).ToList();
            }

            // The filter is the same for both calls, and only the part type differs. ToList runs
            // each query now, while context is in use, rather than later inside the streaming
            // callback.
            var reportResultRank = scientistAcademicTitleResearchAreaReportService.GetScientistAcademicTitleResearchAreaReport(context, filter, new List<Enums.PartSearchReportTypeEnum>
            {
                Enums.PartSearchReportTypeEnum.AcademicRank
            }).ToList();

            var reportResultDegree = scientistAcademicTitleResearchAreaReportService.GetScientistAcademicTitleResearchAreaReport(context, filter, new List<Enums.PartSearchReportTypeEnum>
            {
                Enums.PartSearchReportTypeEnum.AcademicDegree
            }).ToList();

            // Items are cast to object because the expressions take object. Each expression casts
            // back to ScientistAcademicTitleResearchAreaDto, so FormatForExport must return that
            // type, or the cast throws InvalidCastException. Within a sheet, each expression
            // produces one cell with its column header, listed in column order. The rank sheet has
            // 11 columns and the degree sheet has 6.
            List<ExportExcelMultiSheet<ExcelTableTupleReportDto>> exportSheets = new List<ExportExcelMultiSheet<ExcelTableTupleReportDto>>()
            {
                new ExportExcelMultiSheet<ExcelTableTupleReportDto>()
                {
                    SheetName = "Академични длъжности",
                    Items = scientistAcademicTitleResearchAreaReportService.FormatForExport(reportResultRank).Cast<object>().ToList(),
                    Expressions = new List<System.Linq.Expressions.Expression<Func<object, ExcelTableTupleReportDto>>>()
                    {
                        e => new ExcelTableTupleReportDto(){ CellItem = ((ScientistAcademicTitleResearchAreaDto)e).OrderNumber, ColumnName = "№" },   
                        e => new ExcelTableTupleReportDto(){ CellItem = ((ScientistAcademicTitleResearchAreaDto)e).OrganizationName, ColumnName = "Организация" },   
                        e => new ExcelTableTupleReportDto(){ CellItem = ((ScientistAcademicTitleResearchAreaDto)e).ScientistCount, ColumnName = "Общ брой учени" },
                        e => new ExcelTableTupleReportDto(){ CellItem = ((ScientistAcademicTitleResearchAreaDto)e).ScientistWithoutContract, ColumnName = "Общ брой учени на АД" },   
                        e => new ExcelTableTupleReportDto(){ CellItem = ((ScientistAcademicTitleResearchAreaDto)e).ScientistProfessorCount, ColumnName = "Учени на АД - Професори" },
                        e => new ExcelTableTupleReportDto(){ CellItem = ((ScientistAcademicTitleResearchAreaDto)e).ScientistDocentCount, ColumnName = "Учени на АД - Доценти" },
                        e => new ExcelTableTupleReportDto(){ CellItem = ((ScientistAcademicTitleResearchAreaDto)e).ScientistChiefAssistantCount, ColumnName = "Учени на АД - Главни асистенти" },
                        e => new ExcelTableTupleReportDto(){ CellItem = ((ScientistAcademicTitleResearchAreaDto)e).ScientistAssistantCount, ColumnName = "Учени на АД - Асистенти" },
                        e => new ExcelTableTupleReportDto(){ CellItem = ((ScientistAcademicTitleResearchAreaDto)e).ScientistWithoutTitleCount, ColumnName = "Учени на АД - Друго" },
                        e => new ExcelTableTupleReportDto(){ CellItem = ((ScientistAcademicTitleResearchAreaDto)e).ScientistWithContract, ColumnName = "Учени на ТД" },
                        e => new ExcelTableTupleReportDto(){ CellItem = ((ScientistAcademicTitleResearchAreaDto)e).PublicationCount, ColumnName = "Публикации" },
                    }
                },
                new ExportExcelMultiSheet<ExcelTableTupleReportDto>()
                {
                    SheetName = "Научни степени",
                    Items = scientistAcademicTitleResearchAreaReportService.FormatForExport(reportResultDegree).Cast<object>().ToList(),
                    Expressions = new List<System.Linq.Expressions.Expression<Func<object, ExcelTableTupleReportDto>>>()
                    {
                        e => new ExcelTableTupleReportDto(){ CellItem = ((ScientistAcademicTitleResearchAreaDto)e).OrderNumber, ColumnName = "№" },   
                        e => new ExcelTableTupleReportDto(){ CellItem = ((ScientistAcademicTitleResearchAreaDto)e).OrganizationName, ColumnName = "Организация" },   
                        e => new ExcelTableTupleReportDto(){ CellItem = ((ScientistAcademicTitleResearchAreaDto)e).ScientistCount, ColumnName = "Общ брой учени" },
                        e => new ExcelTableTupleReportDto(){ CellItem = ((ScientistAcademicTitleResearchAreaDto)e).DoctorCount, ColumnName = "Доктори" },   
                        e => new ExcelTableTupleReportDto(){ CellItem = ((ScientistAcademicTitleResearchAreaDto)e).DoctorOfScienceCount, ColumnName = "Доктори на науките" },
                        e => new ExcelTableTupleReportDto(){ CellItem = ((ScientistAcademicTitleResearchAreaDto)e).PublicationCount, ColumnName = "Публикации" },
                    }
                }
            };

            var result = new HttpResponseMessage(HttpStatusCode.OK);
            // PushStreamContent runs this callback only when the response body is written, after
            // the action has returned. The workbook is therefore built from the exportSheets list
            // captured here.
            result.Content = new PushStreamContent(async (outputStream, httpContent, transportContent) =>
            {
                // Disposing outputStream closes the pushed stream, which is what ends the response
                // body for the client.
                using (outputStream)
                {
                    // ExportMultiSheet returns a stream holding the workbook, and its bytes are
                    // copied asynchronously to the response.
                    await excelProcessor.ExportMultiSheet(exportSheets).CopyToAsync(outputStream);
                }
            });
            result.Content.Headers.ContentType = new MediaTypeHeaderValue("application/vnd.ms-excel");
            result.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("inline");
            // The file name travels in the Content-Disposition header alongside the inline
            // disposition. It is the name a browser uses if it saves the file.
            result.Content.Headers.ContentDisposition.FileName = "Reports.xlsx";

            return ResponseMessage(result);
        }
    }
}
