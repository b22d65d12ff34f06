/*
 * Carries the input for finishing a group modification: its Id, a reason and note, and an optional
 * reason id and commit date.
 */
using AbInfrastructure.EntityData.Models;
using AbInfrastructure.Register;
using LanriZa.Ems;

namespace LanriZa.AuthorizedRepresentative.GroupModificationModule.Models {
    public class GroupFinishModificationDto {
        public int Id { get; set; }
        public string Reason { get; set; }
        public string NotForCommitNote { get; set; }
        public int? CommitModificationReasonId { get; set; }
        public System.DateTime? CommitDate { get; set; }
    }
}
