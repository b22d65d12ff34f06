/*
 * Carries a scientist's basic data: name and alternate name, gender, citizenship country and lot
 * number.
 */
using LanriZa.ScientistModule;

namespace LanriZa.Portal.PublicSearch.RasDtos
{
    public class ScientistBasicRndDto 
    {
        public string Name { get; set; }
        public string NameAlt { get; set; }
        public Gender Gender { get; set; }
        public Country Citizenship { get; set; }
        public int LotNumber { get; set; }
    }
}
