/*
 * Describes one financing record of a financed organization. Its name, description, key words and
 * result text each come with an Alt variant, alongside an optional financing type, start and end
 * dates, and a main and an additional financing amount, each amount with its own name. Research
 * areas hang off it as a child collection. The constructor starts that collection empty so a new
 * record can take areas before it is saved, and both the commit and financing-part include queries
 * load it.
 */
using AbInfrastructure.EntityData.Models;
using LanriZa.FinancedOrganizationModule.Enums;
using LanriZa.Lots.FinancedOrganizationModule.Models.Parts;
using System;
using System.Collections.Generic;

namespace LanriZa.FinancedOrganizationModule.Models.Parts
{
    public class FinancedOrganizationFinancing : Entity
    {
        public string Name { get; set; }

        public string NameAlt { get; set; }

        /// <summary>
        /// The type, the dates and both amounts are nullable, so a financing record can be stored
        /// with any of them absent.
        /// </summary>
        public FinancingType? FinancingType { get; set; }

        public DateTime? StartDate { get; set; }

        public DateTime? EndDate { get; set; }

        public string Description { get; set; }

        public string DescriptionAlt { get; set; }

        public string KeyWords { get; set; }

        public string KeyWordsAlt { get; set; }

        public string ResultDescription { get; set; }

        public string ResultDescriptionAlt { get; set; }

        public decimal? MainFinancingSize { get; set; }

        public string MainFinancingName { get; set; }

        public string MainFinancingNameAlt { get; set; }

        public decimal? AdditionalFinancingSize { get; set; }

        public string AdditionalFinancingName { get; set; }

        public string AdditionalFinancingNameAlt { get; set; }

        public string FinancingData { get; set; }

        public ICollection<FinancedOrganizationFinancingResearchArea> FinancedOrganizationFinancingResearchAreas { get; set; }

        public FinancedOrganizationFinancing()
        {
            FinancedOrganizationFinancingResearchAreas = new List<FinancedOrganizationFinancingResearchArea>();
        }
    }
}
