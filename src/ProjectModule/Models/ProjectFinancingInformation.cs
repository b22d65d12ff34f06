/*
 * Holds a project's financing in two tiers, primary and additional. Each tier has a nullable
 * budget with organization text, then a program and a competition reference made of an RND flag, a
 * stored lot id, a NotMapped commit, and name, Alt and info text. ProjectFinancingInformationPart
 * wraps it in a commit, and ProjectFinancingInformationDto carries the same data with commit DTOs
 * instead of lot ids.
 */
using AbInfrastructure.EntityData.Models;
using LanriZa.ProgramModule.Models;
using System.ComponentModel.DataAnnotations.Schema;

namespace LanriZa.ProjectModule.Models
{
    public class ProjectFinancingInformation : Entity
    {
        //финансиране основно
        public decimal? PrimaryFinancingBudget { get; set; }
        /// <summary>
        /// Budgets are nullable decimals, so a missing amount is null rather than zero.
        /// </summary>
        public string PrimaryFinancingOrganization { get; set; }
        public string PrimaryFinancingOrganizationAlt { get; set; }

        //допълнително финансиране
        public decimal? AdditionalFinancingBudget { get; set; }
        public string AdditionalFinancingOrganization { get; set; }
        public string AdditionalFinancingOrganizationAlt { get; set; }

        //финансиране Програма (Финансиращи организации – Група 4)
        public bool IsProgramPrimaryFinancingRND { get; set; }
        /// <summary>
        /// The lot id is the stored reference; the commit beside it is NotMapped, so EF leaves it
        /// null after loading unless other code sets it.
        /// </summary>
        public int? ProgramLotPrimaryFinancingId { get; set; }
        [NotMapped]
        public ProgramCommit ProgramCommitPrimaryFinancing { get; set; }
        public string PrimaryProgram { get; set; }
        public string PrimaryProgramAlt { get; set; }
        public string PrimaryProgramInfo { get; set; }

        public bool IsProgramAdditionalFinancingRND { get; set; }
        public int? ProgramLotAdditionalFinancingId { get; set; }
        [NotMapped]
        public ProgramCommit ProgramCommitAdditionalFinancing { get; set; }
        public string AdditionalProgram { get; set; }
        public string AdditionalProgramAlt { get; set; }
        public string AdditionalProgramInfo { get; set; }

        //финансиране Конкурс (Финансиращи организации – Група 5 и 6)
        public bool IsCompetitionPrimaryFinancingRND { get; set; }
        public int? CompetitionLotPrimaryFinancingId { get; set; }
        [NotMapped]
        public CompetitionModule.Models.CompetitionCommit CompetitionCommitPrimaryFinancing { get; set; }
        public string PrimaryCompetition { get; set; }
        public string PrimaryCompetitionAlt { get; set; }
        public string PrimaryCompetitionInfo { get; set; }

        //финансиране Конкурс (Финансиращи организации – Група 5 и 6)
        public bool IsCompetitionAdditionalFinancingRND { get; set; }
        /// <summary>
        /// Additional competition block, same shape as the primary one, stored through
        /// CompetitionLotAdditionalFinancingId.
        /// </summary>
        public int? CompetitionLotAdditionalFinancingId { get; set; }
        [NotMapped]
        public CompetitionModule.Models.CompetitionCommit CompetitionCommitAdditionalFinancing { get; set; }
        public string AdditionalCompetition { get; set; }
        public string AdditionalCompetitionAlt { get; set; }
        public string AdditionalCompetitionInfo { get; set; }

    }
}
