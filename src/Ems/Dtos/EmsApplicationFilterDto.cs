/*
 * Paging and lot criteria for EMS applications: Offset and Limit select a page, and lotId is
 * nullable while LotType always has a value.
 */
using LanriZa.Ems.Enums;

namespace LanriZa.Ems.Dtos
{
    public class EmsApplicationFilterDto
    {
        public int Offset { get; set; }
        public int Limit { get; set; }
        public LotTypeEnum LotType { get; set; }
        public int? lotId { get; set; }
    }
}
