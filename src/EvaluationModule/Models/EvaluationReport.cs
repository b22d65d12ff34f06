/*
 * Evaluation report entity and its Entity Framework mapping. A report owns an optional basic part
 * and a list of indexes, and both are deleted with it.
 */
using LanriZa.EvaluationModule.Enums;
using LanriZa.Integrations.EmsIntegration;
using AbInfrastructure.EntityData.Models;
using System;
using System.Collections.Generic;
using System.Data.Entity.ModelConfiguration;
using System.Web;
using System.ComponentModel.DataAnnotations.Schema;

namespace LanriZa.EvaluationModule.Models {
    public class EvaluationReport : Entity {

        public EvaluationReport() {
            // Indexes starts as an empty list, so a new report can take indexes without a null
            // check.
            this.Indexes = new List<EvaluationIndex>();
        }

        public EvaluationReportBasic Basic { get; set; }
        public DateTime SubmissionDate { get; set; }
        public int PublicUserId { get; set; }
        /// <summary>
        /// Not stored in the database; only PublicUserId is persisted, so this has to be filled in
        /// separately.
        /// </summary>
        [NotMapped]
        public User PublicUser { get; set; }
        public EvaluationReportState State { get; set; }
        public List<EvaluationIndex> Indexes { get; set; }
        public string Note { get; set; }
    }

    public class EvaluationReportConfiguration : EntityTypeConfiguration<EvaluationReport> {

        public EvaluationReportConfiguration() {
            this.HasOptional(e => e.Basic).WithRequired().WillCascadeOnDelete();
            this.HasMany(e => e.Indexes).WithRequired().HasForeignKey(e => e.EvaluationReportId).WillCascadeOnDelete();
        }
    }
}
