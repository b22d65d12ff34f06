using AbInfrastructure.Register;
using LanriZa.Nomenclatures;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace LanriZa.ProgramModule.Models
{
    /// <summary>
    /// Приоритет на програма
    /// </summary>
    public class ProgramPriority : AbInfrastructure.EntityData.Models.Entity
    {
        /// <summary>
        /// Код
        /// </summary>
        public string Code { get; set; }

        /// <summary>
        /// Име
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Име на английски
        /// </summary>
        public string NameAlt { get; set; }

        /// <summary>
        /// Описание
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Описание на английски
        /// </summary>
        public string DescriptionAlt { get; set; }

        /// <summary>
        /// Начална дата
        /// </summary>
        public DateTime? StartDate { get; set; }

        /// <summary>
        /// Крайна дата
        /// </summary>
        public DateTime? EndDate { get; set; }
    }
}
