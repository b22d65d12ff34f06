/*
 * Carries paging and optional filter values for indicator reports and turns the set filters into
 * one LINQ expression for Entity Framework. The controller applies the predicate first and then
 * uses Offset and Limit for paging.
 */
using AbInfrastructure.EntityData.Linq;
using LanriZa.IndicatorsModule.Enums;
using LanriZa.IndicatorsModule.Models;
using System;
using System.Linq.Expressions;

namespace LanriZa.IndicatorsModule.Dtos
{
    public class IndicatorReportFilterDto
    {
        public IndicatorReportFilterDto()
        {
            // With these defaults a filter with nothing set returns the first page of 20 reports.
            Offset = 0;
            Limit = 20;
        }

        public int Offset { get; set; }
        public int Limit { get; set; }
        public int? ReportYear { get; set; }
        public DateTime? SubmissionDateFrom { get; set; }
        public DateTime? SubmissionDateTo { get; set; }
        public IndicatorReportState? State { get; set; }

        public Expression<Func<IndicatorReport, bool>> GetPredicate()
        {
            // Starts from an always-true predicate, and each filter that has a value is ANDed on,
            // so no filters match every report.
            var predicate = PredicateBuilder.True<IndicatorReport>();

            if (ReportYear.HasValue)
            {
                predicate = predicate.And(e => e.Year == ReportYear.Value);
            }
            if (SubmissionDateFrom.HasValue)
            {
                // TruncateTime compares dates only, so a time part on either bound is ignored.
                predicate = predicate.And(e => System.Data.Entity.DbFunctions.TruncateTime(e.SubmissionDate) >= System.Data.Entity.DbFunctions.TruncateTime(SubmissionDateFrom.Value));
            }
            if (SubmissionDateTo.HasValue)
            {
                // Because of truncation, a To bound at any time of day still includes reports
                // submitted later on that same day.
                predicate = predicate.And(e => System.Data.Entity.DbFunctions.TruncateTime(e.SubmissionDate) <= System.Data.Entity.DbFunctions.TruncateTime(SubmissionDateTo.Value));
            }
            if (State.HasValue)
            {
                predicate = predicate.And(e => e.State == State.Value);
            }

            return predicate;
        }
    }
}
