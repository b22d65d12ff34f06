using AbInfrastructure.Register;
using LanriZa.Nomenclatures;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace LanriZa.ProgramModule.Models
{
    /// <summary>
    /// Период на програма
    /// </summary>
    public class ProgramPurpose : AbInfrastructure.EntityData.Models.Entity
    {
        /// <summary>
        /// Описание
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Описание
        /// </summary>
        public string DescriptionAlt { get; set; }

        /// <summary>
        /// Период от
        /// </summary>
        public DateTime? DurationDateFrom { get; set; }

        /// <summary>
        /// Период до
        /// </summary>
        public DateTime? DurationDateTo { get; set; }
    }
}
