/*
 * Extends a project's financing information with the lot ids and basic data of the programs and
 * competitions behind it. These are split into a main and an additional source, and the Bulgarian
 * region names mean main financing and additional financing.
 */
using LanriZa.CompetitionModule.Models;
using LanriZa.ProgramModule.Models;
using LanriZa.ProjectModule.Models;

namespace LanriZa.Portal.Preview.Models.Project
{
    public class ProjectFinancingInformationPreview
    {
        public ProjectFinancingInformation ProjectFinancingInformation { get; set; }
        #region Основно финансиране
        /// <summary>
        /// Lot ids are non-nullable ints, so an unset one reads as 0.
        /// </summary>
        public int MainFinancingProgramLotId { get; set; }
        public ProgramBasic MainFinancingProgramBasic { get; set; }
        public int MainFinancingCompetitionLotId { get; set; }
        public CompetitionBasic MainFinancingCompetitionBasic { get; set; }
        #endregion
        #region Допълнително финансиране
        public int AdditionalFinancingProgramLotId { get; set; }
        public ProgramBasic AdditionalFinancingProgramBasic { get; set; }
        public int AdditionalFinancingCompetitionLotId { get; set; }
        public CompetitionBasic AdditionalFinancingCompetitionBasic { get; set; }
        #endregion
    }
}
