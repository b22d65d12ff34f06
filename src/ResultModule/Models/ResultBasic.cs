/*
 * Defines the main attributes of a research result and the part that attaches them to a commit.
 * ResultBasic stores the type, names and descriptions (each with an Alt variant), publication data
 * and the ids of the related project, purpose and organization lots. The matching commit objects
 * are not mapped and are only carried in memory. ResultBasicPart supplies a query that loads the
 * research areas together with each area's ResearchArea.
 */
using AbInfrastructure.EntityData;
using AbInfrastructure.EntityData.Models;
using AbInfrastructure.Register;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using LanriZa.Integrations.EmsIntegration;
using LanriZa.Nomenclatures;
using LanriZa.Nomenclatures.Models;
using LanriZa.PurposeModule.Models;
using LanriZa.OrganizationModule;
using LanriZa.ResultModule.Enums;
using LanriZa.ProjectModule.Models;
using LanriZa.Lots.ResultModule.Models;
using System.ComponentModel.DataAnnotations.Schema;

namespace LanriZa.ResultModule.Models
{
    /// <summary>
    /// Содержит основные атрибуты
    /// </summary>
    public class ResultBasic : Entity
    {
        /// <summary>
        /// Тип
        /// </summary>
        public ResultType ResultType { get; set; }
        public ResultSpecificationType ResultSpecificationType { get; set; }

        /// <summary>
        /// Научная область
        /// </summary>
        public string ScientificArea { get; set; }
        /// <summary>
        /// Научная область перевод
        /// </summary>
        public string ScientificAreaAlt { get; set; }
        /// <summary>
        /// Название
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Название перевод
        /// </summary>
        public string NameAlt { get; set; }

        /// <summary>
        /// Язык публикации
        /// </summary>
        public string PublishLanguage { get; set; }

        /// <summary>
        /// Год публикации
        /// </summary>
        public int? PublishYear { get; set; }

        /// <summary>
        /// Описание результата
        /// </summary>
        public string ResultDescription { get; set; }

        /// <summary>
        /// Описание
        /// </summary>
        public string Description { get; set; }
        /// <summary>
        /// Описание перевод
        /// </summary>
        public string DescriptionAlt { get; set; }

        /// <summary>
        /// ID Лота проекта
        /// </summary>
        public int? ProjectLotId { get; set; }
        /// <summary>
        /// NotMapped means Entity Framework neither stores nor loads this property, so it stays
        /// null unless code fills it after loading.
        /// </summary>
        [NotMapped]
        public ProjectCommit ProjectCommit { get; set; }

        /// <summary>
        /// ID Лота направления исследований
        /// </summary>
        public int? PurposeLotId { get; set; }
        [NotMapped]
        public PurposeCommit PurposeCommit { get; set; }


        /// <summary>
        /// The controller's Post refuses to create a result without this value and copies it into
        /// the new lot's ParentLotId.
        /// </summary>
        public int? OrganizationLotId { get; set; }
        [NotMapped]
        public OrganizationCommit OrganizationCommit { get; set; }
        public ICollection<ResultResearchArea> ResultResearchAreas { get; set; }

        /// <summary>
        /// The collection starts empty rather than null, so areas can be added to a new entity
        /// straight away.
        /// </summary>
        public ResultBasic()
        {
            this.ResultResearchAreas = new List<ResultResearchArea>();
        }
    }

    public class ResultBasicPart : SinglePart<ResultBasic>, IEntityIncludes<ResultBasicPart>
    {
        public IQueryable<ResultBasicPart> GetAggregateRootIncludes(IDbContext context)
        {
            // The Include path runs through Entity into each ResultResearchArea and on to its
            // ResearchArea, so both levels arrive with the part.
            return context.Set<ResultBasicPart>().AsQueryable()
                .Include(t => t.Entity.ResultResearchAreas.Select(e=>e.ResearchArea));
        }
    }

}
