/*
 * Financing record of a financed person. It holds a name, an optional FinancingType, an optional
 * start and end date, descriptions, key words and results. It also has main and additional
 * financing amounts with their names, a FinancingData string and a collection of research areas.
 */
using System.Collections.Generic;
using AbInfrastructure.EntityData.Models;
using LanriZa.FinancedOrganizationModule.Enums;
using LanriZa.Lots.FinancedPersonModule.Models;

namespace LanriZa.FinancedPersonModule.Models
{
    public class FinancedPersonFinancing : Entity
    {
        public string Name { get; set; }
        public string NameAlt { get; set; }

        public FinancingType? FinancingType { get; set; }

        /// <summary>
        /// Both dates are nullable and nothing here checks their order against each other.
        /// </summary>
        public System.DateTime? StartDate { get; set; }

        public System.DateTime? EndDate { get; set; }

        public string Description { get; set; }
        public string DescriptionAlt { get; set; }

        public string KeyWords { get; set; }
        public string KeyWordsAlt { get; set; }

        public string ResultDescription { get; set; }
        public string ResultDescriptionAlt { get; set; }
        /// <summary>
        /// Nullable amounts; no range or sign is enforced by this class.
        /// </summary>
        public decimal? MainFinancingSize { get; set; }
        public string MainFinancingName { get; set; }
        public string MainFinancingNameAlt { get; set; }

        public decimal? AdditionalFinancingSize { get; set; }
        public string AdditionalFinancingName { get; set; }
        public string AdditionalFinancingNameAlt { get; set; }

        public string FinancingData { get; set; }
        public ICollection<FinancedPersonFinancingResearchArea> FinancedPersonFinancingResearchAreas { get; set; }

        /// <summary>
        /// The research-area collection starts empty, so new records can take areas without a null
        /// check.
        /// </summary>
        public FinancedPersonFinancing()
        {
            FinancedPersonFinancingResearchAreas = new List<FinancedPersonFinancingResearchArea>();
        }
    }
}
