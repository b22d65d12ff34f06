/*
 * Carries one lot's type, ids, name and latest commit state, plus its place in a lot tree and a
 * set of group modifications.
 */
using AbInfrastructure.Register;
using LanriZa.AuthorizedRepresentative.GroupModificationModule.Models;
using System.Collections.Generic;

namespace LanriZa.AuthorizedRepresentative
{
    public class LotDto
    {
        public LotType Type { get; set; }
        public int LotId { get; set; }
        public int CommitId { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Nullable, so a lot can be reported with no commit state at all.
        /// </summary>
        public CommitState? CommitState { get; set; }
        public int? ParentLotId { get; set; }
        public int DeepLevel { get; set; }
        public IEnumerable<GroupModification> ModificationData { get; set; }
    }
}
