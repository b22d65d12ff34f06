/*
 * Code nomenclature entry that inherits everything from NomenclatureCode and declares no members
 * of its own.
 */
using AbInfrastructure.EntityData;
using AbInfrastructure.EntityData.Nomenclature;
using LanriZa.Infrastructure.NomenclatureCode;
using System.ComponentModel.DataAnnotations.Schema;


namespace LanriZa.OrganizationModule
{
    public class KidCode : NomenclatureCode
    {
    }
}
