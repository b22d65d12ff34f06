/*
 * Nomenclature entry for an area of activity, adding an alternate name, NameAlt, to the base
 * Nomenclature.
 */
using AbInfrastructure.EntityData.Models;
using AbInfrastructure.EntityData.Nomenclature;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace LanriZa.Lots.ComplexModule.Nomenclatures.Models
{
	public class AreaOfActivity : Nomenclature
	{
		public string NameAlt { get; set; }

        public AreaOfActivity()
        {
        }
    }
}
