/*
 * Extends Publication with display names for the publication and its language and with a
 * publication code; NotMapped keeps it out of entity mapping.
 */
using System.ComponentModel.DataAnnotations.Schema;
using LanriZa.ScientistModule;

namespace LanriZa.Portal.PublicSearch.RasDtos
{
    [NotMapped]
    public class ScientistPublicationRndDto : Publication
    {
        public string PublicationName { get; set; }
        public string LanguageName { get; set; }
        public string PublicationCode { get; set; }
    }
}
