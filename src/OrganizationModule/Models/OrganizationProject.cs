/*
 * Entity holding a nullable ProjectCommitId and its ProjectCommit navigation, which is marked
 * SkipUpdate.
 */
using AbInfrastructure.EntityData.Models;
using LanriZa.ProjectModule.Models;

namespace LanriZa.OrganizationModule.Models
{
    public class OrganizationProject : Entity
    {
        public int? ProjectCommitId { get; set; }
        [SkipUpdate]
        public ProjectCommit ProjectCommit { get; set; }
    }
}
