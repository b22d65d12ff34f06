/*
 * Holds the basic descriptive data of a project as an entity: a participating organization and a
 * scientist referenced only by lot id, supervisor and subdivision text, name, dates, description,
 * keywords and result description, each text field paired with an Alt counterpart.
 * ProjectBasicPart wraps it inside a commit, and ProjectBasicDto carries the same fields with
 * commit DTOs in place of the lot ids.
 */
using AbInfrastructure.EntityData.Models;
using LanriZa.Lots.ProjectModule.Models;
using LanriZa.OrganizationModule;
using LanriZa.ProjectModule.Nomenclatures.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
namespace LanriZa.ProjectModule.Models
{
    public class ProjectBasic: Entity
    {
        // Participating organization
        public int? OrganizationLotId { get; set; }

        /// <summary>
        /// NotMapped, so EF neither stores nor loads the organization commit; only
        /// OrganizationLotId is persisted, and this stays null after loading unless other code sets
        /// it.
        /// </summary>
        [NotMapped]
        public OrganizationCommit OrganizationCommit { get; set; }


        public bool IsRND { get; set; }

        //Scientist
        public int? ScientistLotId { get; set; }
        public string Supervisor { get; set; }
        public string SupervisorAlt { get; set; }
        public string OrganizationalSubdivision { get; set; }
        public string OrganizationalSubdivisionAlt { get; set; }

        public string Name { get; set; }
        public string NameAlt { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public string Description { get; set; }
        public string DescriptionAlt { get; set; }

        public string KeyWords { get; set; }
        public string KeyWordsAlt { get; set; }

        public string ResultDescription { get; set; }
        public string ResultDescriptionAlt { get; set; }
        
        /// <summary>
        /// NotMapped, so this id lives only in memory; ProjectCommit has its own persisted
        /// GroupModificationId.
        /// </summary>
        [NotMapped]
        public int? GroupModificationId { get; set; }

        public int? ProjectTypeId { get; set; }
        [SkipUpdate]
        public ProjectType ProjectType { get; set; }
        public ICollection<ProjectResearchArea> ProjectResearchAreas { get; set; }

        public ProjectBasic()
        {
            // Starts with an empty list so research areas can be added to a new entity without a
            // null check.
            this.ProjectResearchAreas = new List<ProjectResearchArea>();
        }
    }
}
