/*
 * Department entity with a name, tied to an organization lot by its id.
 */
using AbInfrastructure.EntityData.Models;
using System.Web;

namespace LanriZa.EvaluationModule.Models {
    public class Department : Entity {

        public string Name { get; set; }

        public int OrganizationLotId { get; set; }
    }
}
