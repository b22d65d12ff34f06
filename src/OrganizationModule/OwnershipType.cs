/*
 * Ownership-type nomenclature entry that adds only an alternate name.
 */
using AbInfrastructure.EntityData.Nomenclature;
using System.ComponentModel.DataAnnotations.Schema;

namespace LanriZa.OrganizationModule
{
    public class OwnershipType : Nomenclature
    {
        public string NameAlt { get; set; }
    }
}
