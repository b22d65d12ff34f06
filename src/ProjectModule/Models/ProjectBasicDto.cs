/*
 * Mirrors ProjectBasic for transfer to and from clients. The organization and the scientist appear
 * as CommitDto objects marked IsCommit instead of lot ids, the project type as a ProjectTypeDto
 * marked NomenclatureId, and research areas as DTOs. A PartState, which the entity lacks, is added
 * for IApplicationState.
 */
using AbInfrastructure.EntityData.Models;
using AbInfrastructure.Register;
using LanriZa.Application.Interfaces;
using LanriZa.Infrastructure.Attributes;
using LanriZa.Infrastructure.Dtos;
using LanriZa.Lots.ProjectModule.Models;
using LanriZa.ProjectModule.Nomenclatures.Models;
using System;
using System.Collections.Generic;

namespace LanriZa.ProjectModule.Models
{
    public class ProjectBasicDto : IApplicationState
    {
        [IsCommit]
        [SkipUpdate]
        public CommitDto OrganizationCommit { get; set; }
        public bool IsRND { get; set; }
        [IsCommit]
        public CommitDto ScientistCommit { get; set; }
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

        [NomenclatureId]
        public ProjectTypeDto ProjectType { get; set; }

        public ICollection<ProjectResearchAreaDto> ProjectResearchAreas { get; set; }

        /// <summary>
        /// State has no counterpart in ProjectBasic; like OrganizationCommit it is marked
        /// SkipUpdate.
        /// </summary>
        [SkipUpdate]
        public PartState? State { get; set; }
    }
}
