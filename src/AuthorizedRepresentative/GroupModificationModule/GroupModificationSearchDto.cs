/*
 * Carries one row of the group modification search. Id through Name match the columns
 * selectTemplate returns, while UserCreatedName and AdministratedByUserName are not among the
 * columns that query returns.
 */
using System;

namespace LanriZa.AuthorizedRepresentative.GroupModificationModule
{
	/// <summary>
	/// Транспортен клас за търсене на набори от обединявания
	/// </summary>
	public class GroupModificationSearchDto
	{
		public int Id { get; set; }
		public Models.GroupModificationState State { get; set; }
		public LotType LotType { get; set; }
		public int UserId { get; set; }
		public int? AdministratedByUserId { get; set; }
		public int? Number { get; set; }
		public DateTime InitialDate { get; set; }
		public DateTime? FinishDate { get; set; }
		public int LotId { get; set; }
		public string Name { get; set; }
		public string UserCreatedName { get; set; }
		public string AdministratedByUserName { get; set; }
	}
}
