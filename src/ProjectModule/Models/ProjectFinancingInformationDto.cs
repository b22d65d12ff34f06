/*
 * Transfers ProjectFinancingInformation to and from clients with the same budget, organization,
 * program and competition fields for the primary and additional tiers. The entity's four lot ids
 * are absent; each program and competition reference is instead a CommitDto marked IsCommit. A
 * PartState marked SkipUpdate is added for IApplicationState.
 */
using AbInfrastructure.EntityData.Models;
using AbInfrastructure.Register;
using LanriZa.Application.Interfaces;
using LanriZa.Infrastructure.Attributes;
using LanriZa.Infrastructure.Dtos;

namespace LanriZa.ProjectModule.Models
{
    public class ProjectFinancingInformationDto : IApplicationState
    {
        public decimal? PrimaryFinancingBudget { get; set; }
        public string PrimaryFinancingOrganization { get; set; }
        public string PrimaryFinancingOrganizationAlt { get; set; }

        //допълнително финансиране
        public decimal? AdditionalFinancingBudget { get; set; }
        public string AdditionalFinancingOrganization { get; set; }
        public string AdditionalFinancingOrganizationAlt { get; set; }

        //финансиране Програма (Финансиращи организации – Група 4)
        public bool IsProgramPrimaryFinancingRND { get; set; }
        [IsCommit]
        public CommitDto ProgramCommitPrimaryFinancing { get; set; }
        public string PrimaryProgram { get; set; }
        public string PrimaryProgramAlt { get; set; }
        public string PrimaryProgramInfo { get; set; }

        public bool IsProgramAdditionalFinancingRND { get; set; }
        [IsCommit]
        public CommitDto ProgramCommitAdditionalFinancing { get; set; }
        public string AdditionalProgram { get; set; }
        public string AdditionalProgramAlt { get; set; }
        public string AdditionalProgramInfo { get; set; }

        public bool IsCompetitionPrimaryFinancingRND { get; set; }
        [IsCommit]
        public CommitDto CompetitionCommitPrimaryFinancing { get; set; }
        public string PrimaryCompetition { get; set; }
        public string PrimaryCompetitionAlt { get; set; }
        public string PrimaryCompetitionInfo { get; set; }

        //финансиране Конкурс (Финансиращи организации – Група 5 и 6)
        public bool IsCompetitionAdditionalFinancingRND { get; set; }
        [IsCommit]
        public CommitDto CompetitionCommitAdditionalFinancing { get; set; }
        public string AdditionalCompetition { get; set; }
        public string AdditionalCompetitionAlt { get; set; }
        public string AdditionalCompetitionInfo { get; set; }
        /// <summary>
        /// State has no counterpart in the entity.
        /// </summary>
        [SkipUpdate]
        public PartState? State { get; set; }
    }
}
