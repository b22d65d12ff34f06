/*
 * Holds a report note and the filter for listing evaluation reports. The filter keeps paging
 * values and optional criteria. GetPredicate starts from an always-true expression over
 * EvaluationReport and ANDs one clause for each criterion that is set, giving an expression a LINQ
 * provider can translate. With no criteria set, the predicate matches every report.
 */
using LanriZa.EvaluationModule.Enums;
using LanriZa.EvaluationModule.Models;
using System;
using System.Data.Entity;
using System.Linq.Expressions;
using LanriZa.Infrastructure.Linq;

namespace LanriZa.EvaluationModule.Dtos
{
    public class EvaluationReportDto
    {
        public string Note { get; set; }
    }

    public class EvaluationReportFilterDto
    {
        /// <summary>
        /// Paging starts at offset 0 with 20 rows unless the caller sets other values.
        /// </summary>
        public EvaluationReportFilterDto()
        {
            this.Offset = 0;
            this.Limit = 20;
        }

        public int Offset { get; set; }
        public int Limit { get; set; }
        public string OrganizationName { get; set; }
        public string DepartmentName { get; set; }
        public string Uic { get; set; }
        public DateTime? SubmissionDateFrom { get; set; }
        public DateTime? SubmissionDateTo { get; set; }
        public int? ReportYear { get; set; }
        public int? ScienceAreaId { get; set; }
        public int? UserId { get; set; }
        public EvaluationReportState? State { get; set; }

        public Expression<Func<EvaluationReport, bool>> GetPredicate()
        {
            var predicate = PredicateBuilder.True<EvaluationReport>();

            if (!string.IsNullOrWhiteSpace(this.DepartmentName))
            {
                // Trimmed, case-insensitive substring match on the department name, so " physics "
                // finds "Applied Physics".
                predicate = predicate.And(e => e.Basic.Department.Name.Trim().ToLower().Contains(this.DepartmentName.Trim().ToLower()));
            }
            if (this.SubmissionDateFrom.HasValue)
            {
                // TruncateTime drops the time of day on both sides, so submission dates compare by
                // calendar day.
                predicate = predicate.And(e => DbFunctions.TruncateTime(e.SubmissionDate) >= DbFunctions.TruncateTime(this.SubmissionDateFrom.Value));
            }
            if (this.SubmissionDateTo.HasValue)
            {
                // Inclusive upper bound: a To value of 10 March 09:00 still matches a report
                // submitted at 17:30 on 10 March.
                predicate = predicate.And(e => DbFunctions.TruncateTime(e.SubmissionDate) <= DbFunctions.TruncateTime(this.SubmissionDateTo.Value));
            }
            if (this.ReportYear.HasValue)
            {
                predicate = predicate.And(e => e.Basic.Year == this.ReportYear.Value);
            }
            if (this.ScienceAreaId.HasValue)
            {
                predicate = predicate.And(e => e.Basic.ScienceAreaId == this.ScienceAreaId.Value);
            }
            if (this.UserId.HasValue)
            {
                predicate = predicate.And(e => e.PublicUserId == this.UserId.Value);
            }
            if (this.State.HasValue)
            {
                predicate = predicate.And(e => e.State == this.State.Value);
            }

            return predicate;
        }
    }
}
