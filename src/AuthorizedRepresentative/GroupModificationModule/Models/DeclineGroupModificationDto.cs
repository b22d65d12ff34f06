/*
 * Holds the free-text note supplied when a group modification is declined.
 */
using AbInfrastructure.EntityData.Models;
using AbInfrastructure.Register;
using LanriZa.Ems;

namespace LanriZa.AuthorizedRepresentative.GroupModificationModule.Models {
    public class DeclineGroupModificationDto {
        public string Note { get; set; }
    }
}
