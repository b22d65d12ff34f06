/*
 * Bundles an application's lot summary, its case link and the linked EMS document into one object.
 */
using LanriZa.Ems.Models;

namespace LanriZa.Ems.Dtos
{
    public class ApplicationDetailsDto
    {
        public LotInformation LotInformation { get; set; }
        public ApplicationCaseLink ApplicationCaseLink { get; set; }
        public DocDO EmsDoc { get; set; }
    }
}
