/*
 * An indicator report for a year with its submission date, submitter, Draft/Published state and
 * list of indicators. The accompanying Entity Framework configuration makes each indicator require
 * a parent report and be deleted with it.
 */
using AbInfrastructure.EntityData.Models;
using LanriZa.IndicatorsModule.Enums;
using LanriZa.Integrations.EmsIntegration;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.ModelConfiguration;

namespace LanriZa.IndicatorsModule.Models
{
    public class IndicatorReport : Entity
    {
        public IndicatorReport()
        {
            // Initialised so that new reports never have a null Indicators list.
            Indicators = new List<Indicator>();
        }
        public int Year { get; set; }
        public DateTime SubmissionDate { get; set; }

        public int UserId { get; set; }
        /// <summary>
        /// Not stored; the listing endpoint fills it from the EMS user database by UserId.
        /// </summary>
        [NotMapped]
        public User User { get; set; }

        public IndicatorReportState State { get; set; }
        public List<Indicator> Indicators { get; set; }
    }

    public class IndicatorReportConfiguration : EntityTypeConfiguration<IndicatorReport>
    {
        public IndicatorReportConfiguration()
        {
            // WithRequired makes IndicatorReportId a required foreign key on each indicator.
            HasMany(e => e.Indicators)
                .WithRequired()
                .HasForeignKey(e => e.IndicatorReportId)
                .WillCascadeOnDelete(true);
        }
    }
}
