/*
 * Organization-type nomenclature entry that adds only an alternate name.
 */
using AbInfrastructure.EntityData.Nomenclature;
using LanriZa.Nomenclatures;
using System.ComponentModel.DataAnnotations.Schema;

namespace LanriZa.OrganizationModule
{
    public class OrganizationType : Nomenclature
    {
        public string NameAlt { get; set; }
    }
}
