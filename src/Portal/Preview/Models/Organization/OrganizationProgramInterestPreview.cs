/*
 * Pairs an organization's program interest with the program's lot id, its basic data and a program
 * priority.
 */
using LanriZa.OrganizationModule.Models;
using LanriZa.ProgramModule.Models;

namespace LanriZa.Portal.Preview.Models.Organization
{
    public class OrganizationProgramInterestPreview
    {
        public OrganizationProgramInterest OrganizationProgramInterest { get; set; }
        public int ProgramLotId { get; set; }
        public ProgramBasic ProgramBasic { get; set; }
        public ProgramPriority ProgramPriority { get; set; }
    }
}
