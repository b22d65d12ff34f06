/*
 * Links an organization to a program by ProgramLotId and ProgramPriorityInitialPartId; the two
 * navigations are NotMapped, so Entity Framework neither stores nor loads them and they stay null
 * unless code sets them.
 */
using AbInfrastructure.EntityData.Models;
using LanriZa.ProgramModule.Models;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq.Expressions;

namespace LanriZa.OrganizationModule.Models
{
	public class OrganizationProgramInterest : Entity
	{
		public string Code { get; set; }

		public int? ProgramLotId { get; set; }

		[NotMapped]
		public ProgramCommit ProgramCommit { get; set; }

		public int? ProgramPriorityInitialPartId { get; set; }

		[NotMapped]
		public ProgramPriorityPart ProgramPriorityPart { get; set; }
	}
}
