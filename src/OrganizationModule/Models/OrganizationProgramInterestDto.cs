/*
 * Transfer shape of a program interest: the program is carried as a CommitDto marked IsCommit, the
 * priority as a raw initial-part id, with SkipUpdate tracking fields.
 */
using AbInfrastructure.EntityData.Models;
using AbInfrastructure.Register;
using LanriZa.Application.Interfaces;
using LanriZa.Infrastructure.Attributes;
using LanriZa.Infrastructure.Dtos;

namespace LanriZa.OrganizationModule.Models
{
	public class OrganizationProgramInterestDto : IApplicationInitialPartId, IApplicationState
	{
		public string Code { get; set; }

		[IsCommit]
		public CommitDto ProgramCommit { get; set; }

		public int? ProgramPriorityInitialPartId { get; set; }

		[SkipUpdate]
		public PartState? State { get; set; }

		[SkipUpdate]
		public int? InitialPartId { get; set; }
	}
}
