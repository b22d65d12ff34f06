/*
 * Collects a financed organization's basic, correspondence and other sections with its lot number.
 * Financing and managers are sequences, so one organization can carry several of each. There is no
 * logic.
 */
using LanriZa.FinancedOrganizationModule.Models.Parts;
using System.Collections.Generic;

namespace LanriZa.Portal.Preview.Models
{
    public class FinancedOrganizationPreview
    {
        public FinancedOrganizationBasic FinancedOrganizationBasic { get; set; }
        public FinancedOrganizationCorrespondence FinancedOrganizationCorrespondence { get; set; }
        public FinancedOrganizationOther FinancedOrganizationOther { get; set; }
        public IEnumerable<FinancedOrganizationFinancing> FinancedOrganizationFinancing { get; set; }
        public IEnumerable<FinancedOrganizationManager> FinancedOrganizationManagers { get; set; }
        public int FinancedOrganizationLotNumber { get; set; }
    }
}
