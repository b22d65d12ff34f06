/*
 * Transfer form of a publication. It has the same text and year fields as the entity, but the type
 * and language are whole nomenclature DTOs marked NomenclatureCode instead of ids. It also carries
 * a nullable part state and initial part id, both marked SkipUpdate.
 */
using AbInfrastructure.EntityData.Models;
using AbInfrastructure.Register;
using LanriZa.Application.Interfaces;
using LanriZa.Infrastructure.Attributes;
using LanriZa.ScientistModule.Models;

namespace LanriZa.ScientistModule
{
    public class PublicationDto : IApplicationInitialPartId, IApplicationState
    {
        /// <summary>
        /// Unlike the entity, there is no TypeId here; the type travels as the DTO itself.
        /// </summary>
        [NomenclatureCode]
        public PublicationTypeDto Type { get; set; }
        public string OriginalTitle { get; set; }
        public string Title { get; set; }
        public string TitleAlt { get; set; }
        public string CoAuthors { get; set; }
        public string CoAuthorsAlt { get; set; }
        public string Edition { get; set; }
        public string PublicationIndex { get; set; }
        public int? Year { get; set; }

        [NomenclatureCode]
        public LanguageDto Language { get; set; }
        
        [SkipUpdate]
        public PartState? State { get; set; }
        [SkipUpdate]
        public int? InitialPartId { get; set; }
    }
}
