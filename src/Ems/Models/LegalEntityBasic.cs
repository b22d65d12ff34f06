/*
 * Basic legal-entity data from an application: the lot kind, Uic, names and short names each with
 * an Alt variant, and an optional part id.
 */
using LanriZa.Ems.Enums;
using System;

namespace LanriZa.Ems.Models
{
    public class LegalEntityBasic
    {
        public LotTypeEnum? LotType { get; set; }
        public string Uic { get; set; }
        public string Name { get; set; }
        public string NameAlt { get; set; }
        public string ShortName { get; set; }
        public string ShortNameAlt { get; set; }
        public Guid? PartId { get; set; }
    }
}
