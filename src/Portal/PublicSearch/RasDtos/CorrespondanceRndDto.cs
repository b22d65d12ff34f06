/*
 * Carries a scientist's correspondence address as country, district, municipality and settlement
 * nomenclatures, plus post code, phone, fax and email.
 */
using LanriZa.ScientistModule;

namespace LanriZa.Portal.PublicSearch.RasDtos
{
    public class CorrespondanceRndDto
    {
        public Country Country { get; set; }
        public District District { get; set; }
        public Municipality Municipality { get; set; }
        public Settlement Settlement { get; set; }
        public string PostCode { get; set; }
        public string Phone { get; set; }
        public string Fax { get; set; }
        public string Email { get; set; }

    }
}
