/*
 * One authorized representative from imported application data: the lot kind and state, contact
 * details, an optional lot number and an optional part id.
 */
using LanriZa.Ems.Enums;
using System;

namespace LanriZa.Ems.Models
{
    public class AuthorizedRepresentative
    {
        public int? LotNumber { get; set; }
        public AuthorizedRepresentativeStateEnum State { get; set; }
        public LotTypeEnum LotType { get; set; }
        public string FullName { get; set; }
        public string Phone { get; set; }
        public string Email { get; set; }
        public Guid? PartId { get; set; }
    }
}
