/*
 * Serves indicator reports from a RisDbContext. GetById eager-loads a report with its indicators
 * and their types and rounds the values. Create and Update both save first and then return a fresh
 * GetById result, so callers get that loaded, rounded shape back. GetNewReport builds an unsaved
 * draft holding one empty indicator per indicator type. Update writes the year and only those
 * indicator values that differ from the stored ones.
 */
using LanriZa.Infrastructure.DomainValidation;
using LanriZa.IndicatorsModule.Enums;
using LanriZa.IndicatorsModule.Models;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;

namespace LanriZa.IndicatorsModule
{
    public class IndicatorReportService
    {
        private readonly RisDbContext context;
        private readonly DomainValidator validator;

        public IndicatorReportService(RisDbContext context, DomainValidator validator)
        {
            this.context = context;
            this.validator = validator;
        }

        public IndicatorReport GetById(int id)
        {
            var report = this.context.IndicatorReports
                .Include(e => e.Indicators)
                .Include(e => e.Indicators.Select(t => t.Type))
                .Single(e => e.Id == id);

            foreach (var item in report.Indicators)
            {
                if(item.Value != null)
                {
                    // Values are rounded to three decimals on the loaded entities, for example
                    // 1.23456 becomes 1.235; the rounding is kept out of change tracking, so a
                    // later SaveChanges on this context does not store the rounded values.
                    item.Value = Math.Round((double)item.Value, 3);
                    var valueEntry = this.context.Entry(item).Property(e => e.Value);
                    valueEntry.OriginalValue = valueEntry.CurrentValue;
                    valueEntry.IsModified = false;
                }
            }

            return report;
        }

        public IndicatorReport GetNewReport()
        {
            var allTypes = this.context.IndicatorTypes.ToList();

            var items = new List<Indicator>();

            // One indicator is created per type, each with only its type set and its Value left
            // unset.
            foreach (var type in allTypes)
            {
                items.Add(new Indicator
                {
                    Type = type,
                    TypeId = type.Id
                });
            }

            return new IndicatorReport
            {
                State = IndicatorReportState.Draft,
                Year = DateTime.Now.Year,
                Indicators = items.OrderBy(e => e.Type.Criterion).ThenBy(e => e.Type.ViewOrder).ToList()
            };
        }

        public IndicatorReport Create(IndicatorReport model, int userId)
        {
            foreach (var item in model.Indicators)
            {
                // Clearing the navigation keeps Add from marking the type objects as new rows to
                // insert; TypeId alone keeps the link to the existing type.
                item.Type = null;
            }

            // Only Year, State and the indicators are taken from the model; UserId and
            // SubmissionDate are set here.
            var newReport = new IndicatorReport
            {
                Year = model.Year,
                UserId = userId,
                SubmissionDate = DateTime.Now,
                State = model.State,
                Indicators = model.Indicators
            };

            this.context.IndicatorReports.Add(newReport);
            this.context.SaveChanges();

            // Reloading through GetById returns the types and rounded values instead of the bare
            // saved entity.
            return GetById(newReport.Id);
        }

        public IndicatorReport Update(int id, IndicatorReport model)
        {
            var originalItem = this.context.IndicatorReports
                .Include(e => e.Indicators)
                .Include(e => e.Indicators.Select(t => t.Type))
                .Single(e => e.Id == id);

            originalItem.Year = model.Year;

            var originalsItems = this.context.Indicators.Where(e => e.IndicatorReportId == id).ToList();

            // Each model indicator must match exactly one stored indicator of this report by Id,
            // or Single throws; only those whose Value differs are passed on, and State is not
            // changed by this method.
            foreach (var item in model.Indicators.Where(e => e.Value != originalsItems.Single(l => l.Id == e.Id).Value).ToList())
            {
                this.context.SetValues(originalsItems.Single(e => e.Id == item.Id), item);
            }

            // The year and the changed values are written in one SaveChanges.
            this.context.SaveChanges();

            return GetById(originalItem.Id);
        }
    }
}
