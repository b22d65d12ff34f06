/*
 * Pairs a program's lot id with its basic data, for a financing organization preview.
 */
using LanriZa.ProgramModule.Models;

namespace LanriZa.Portal.Preview.Models.FinancingOrganization
{
    public class FinancingOrganizationProgramPreview
    {
        public int ProgramLotId { get; set; }
        public ProgramBasic ProgramBasic { get; set; }
    }
}
