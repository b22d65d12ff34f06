/*
 * Entity for one publication: titles in three forms, co-authors, edition, index and year, with the
 * type and language each kept as a nullable foreign-key id next to a navigation property marked
 * SkipUpdate.
 */
using AbInfrastructure.EntityData;
using AbInfrastructure.EntityData.Models;
using LanriZa.Nomenclatures;
using LanriZa.ScientistModule.Dtos;
using LanriZa.ScientistModule.Models;

namespace LanriZa.ScientistModule
{
    public class Publication : Entity
    {
        public int? TypeId { get; set; }
        [SkipUpdate]
        public PublicationType Type { get; set; }

        public string OriginalTitle { get; set; }
        public string Title { get; set; }
        public string TitleAlt { get; set; }
        public string CoAuthors { get; set; }
        public string CoAuthorsAlt { get; set; }
        public string Edition { get; set; }
        public string PublicationIndex { get; set; }
        public int? Year { get; set; }

        public int? LanguageId { get; set; }
        [SkipUpdate]
        public Language Language { get; set; }
    }
}
