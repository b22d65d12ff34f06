/*
 * Entity holding a single counter value that may be null.
 */
namespace LanriZa.Nomenclatures
{
    using AbInfrastructure.EntityData.Models;

    public class ResearchAreaSpecialityCounter : Entity
    {
        public int? Counter { get; set; }
    }
}
