/*
 * Carries one child lot's modification row: its lot and commit identifiers, type, name, commit
 * state and the parent lot it belongs under. ScientistJoinType is nullable, so it may be absent.
 */
using AbInfrastructure.EntityData.Models;
using AbInfrastructure.Register;
using LanriZa.Ems;

namespace LanriZa.AuthorizedRepresentative.GroupModificationModule.Models {
    public class ChildModificationDto {
        public int LotId { get; set; }
        public int CommitId { get; set; }
        public int Id { get; set; }
        public LotType LotType { get; set; }
        public string Name { get; set; }
        public AbInfrastructure.Register.CommitState CommitState { get; set; }
        public int ParentLotId { get; set; }
        public bool MarkedNotForCommit { get; set; }
        public ChildModificationJoinType? ScientistJoinType { get; set; }
    }
}
