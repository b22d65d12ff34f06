/*
 * A nomenclature of project types that adds nothing to the base Nomenclature.
 */
using AbInfrastructure.EntityData.Nomenclature;

namespace LanriZa.ProjectModule.Nomenclatures.Models
{
    public class ProjectType : AbInfrastructure.EntityData.Nomenclature.Nomenclature
    {
        public ProjectType()
        {
        }
    }
}
