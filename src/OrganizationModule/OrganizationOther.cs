/*
 * Stores the texts of an organization's creation, change and termination acts, each with an Alt
 * companion. The DTO repeats the same six strings one for one and adds a nullable PartState.
 */
using AbInfrastructure.EntityData.Models;
using AbInfrastructure.Register;
using LanriZa.Application.Interfaces;
using LanriZa.Infrastructure.Attributes;
using LanriZa.Nomenclatures.Models;

namespace LanriZa.OrganizationModule
{
    public class OrganizationOther : Entity
    {
        public string CreationAct { get; set; }
        public string CreationActAlt { get; set; }
        public string ChangeAct { get; set; }
        public string ChangeActAlt { get; set; }
        public string TerminateAct { get; set; }
        public string TerminateActAlt { get; set; }
    }

    public class OrganizationOtherDto : IApplicationState
    {
        public string CreationAct { get; set; }
        public string CreationActAlt { get; set; }
        public string ChangeAct { get; set; }
        public string ChangeActAlt { get; set; }
        public string TerminateAct { get; set; }
        public string TerminateActAlt { get; set; }

        /// <summary>
        /// The only DTO member with no entity counterpart.
        /// </summary>
        [SkipUpdate]
        public PartState? State { get; set; }
    }
}
