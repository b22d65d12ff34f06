/*
 * Answers which lots the current user may reach, and whether a given lot is reachable, by running
 * SQL against the main database through Dapper. Each query reads the user id from the injected
 * UserContext, builds SQL chosen by the lot type, opens a new connection for the call and returns
 * ids or a boolean. Direct rights come from link tables named after the lot type plus "User".
 * Organization rights also reach lots tied through commits in state 3 or 4. Project, purpose and
 * result lots inherit through their ParentLotId, competition and program lots through a financing
 * organization, and scientist lots through academic title and rank records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using LanriZa.FinancedOrganizationModule.Models;
using LanriZa.FinancedPersonModule.Models;
using LanriZa.FinancingOrganizationModule.Models;
using LanriZa.Infrastructure.Configuration;
using LanriZa.Infrastructure.OAuth;
using LanriZa.OrganizationModule;
using LanriZa.ProjectModule.Models;
using LanriZa.PurposeModule.Models;
using LanriZa.ResultModule.Models;
using Dapper;
using LanriZa.CompetitionModule.Models;
using LanriZa.ProgramModule.Models;
using LanriZa.ComplexModule.Models;
using LanriZa.ScientistModule;
using SqlConnection = SqlClient.SqlConnection;

namespace LanriZa.Portal.Models
{
	public class LotUserService
	{
		/// <summary>
		/// Supplies the current user id, which is read at the moment each query runs, so results
		/// follow whichever user the context holds at call time.
		/// </summary>
		readonly UserContext userContext;
		public LotUserService(UserContext userContext)
		{
			this.userContext = userContext;
		}
		
		/// <summary>
		/// For the six listed types, returns the lot ids linked to the user in the type's link
		/// table, named as the type name plus "User"; for example typeof(FinancedPersonLot) queries
		/// FinancedPersonLotUser. No rights are inherited through parents or commits here, unlike
		/// GetAuthorizedLotIds.
		/// </summary>
		public IEnumerable<int> GetAuthorizedBaseLotIds(Type lotType)
		{
			string sqlQuery = null;
			if (lotType == typeof(OrganizationLot) || lotType == typeof(FinancingOrganizationLot) || 
				lotType == typeof(FinancedOrganizationLot) || lotType == typeof(FinancedPersonLot) || 
				lotType == typeof(ScientistLot) || lotType == typeof(ComplexLot))
			{
				sqlQuery = "select LotId from " + lotType.Name + "User where UserId = @userId";
			}

			using (var conn = new SqlConnection(ConfigurationProvider.Configuration.MainDbConnectionString))
			{
				// Dapper's Query buffers rows into a list by default, so the sequence is fully
				// read before the using block disposes the connection and stays usable after
				// return.
				return conn.Query<int>(sqlQuery, new
				{
					userId = userContext.UserId
				});
			}
		}
		
		public IEnumerable<int> GetPermitedInstitutionsWithParent()
		{
			// Union of four sets, with duplicates removed by union: lots whose commit and basic
			// part (both state 3 or 4) name one of the user's lots as OrganizationLotId; the same
			// link followed one more step; lots named as OrganizationLotId by such commits on the
			// user's own lots; and the user's own lots. Example: the user holds lot 10, lot 20's
			// commit names 10, lot 30's names 20 and lot 10's names 5, so the result is 5, 10, 20
			// and 30.
			var sqlQuery = @"select oc.LotId 
									from OrganizationLotUser olu
										inner join OrganizationBasic ob		   
											on olu.LotId = ob.OrganizationLotId
										inner join OrganizationBasicPart obp
											on obp.EntityId = ob.Id and (obp.State = 3 or obp.State = 4)
										inner join OrganizationCommit oc
											on oc.Id = obp.Id and (oc.State = 3 or oc.State = 4)
									where UserId = @userId
									union
									select oc1.LotId 
									from OrganizationLotUser olu
										inner join OrganizationBasic ob		   
											on olu.LotId = ob.OrganizationLotId
										inner join OrganizationBasicPart obp
											on obp.EntityId = ob.Id and (obp.State = 3 or obp.State = 4)
										inner join OrganizationCommit oc
											on oc.Id = obp.Id and (oc.State = 3 or oc.State = 4)
										inner join OrganizationBasic ob1   
											on oc.LotId = ob1.OrganizationLotId
										inner join OrganizationBasicPart obp1
											on obp1.EntityId = ob1.Id and (obp1.State = 3 or obp1.State = 4)
										inner join OrganizationCommit oc1
											on oc1.Id = obp1.Id and (oc1.State = 3 or oc1.State = 4)
									where UserId = @userId
									union
									select ob.OrganizationLotId from OrganizationCommit oc
										inner join OrganizationBasicPart obp on obp.id = oc.Id
										inner join OrganizationBasic ob on obp.EntityId = ob.Id
										inner join OrganizationLotUser olu on oc.LotId = olu.LotId
									where olu.UserId = @userId and (obp.State = 3 or obp.State = 4) and (oc.State = 3 or oc.State = 4) and ob.OrganizationLotId is not null
									union
									select olu.LotId from OrganizationLotUser olu
									where UserId = @userId";
			using (var conn = new SqlConnection(ConfigurationProvider.Configuration.MainDbConnectionString))
			{
				return conn.Query<int>(sqlQuery, new
				{
					userId = userContext.UserId
				});
			}
		}

		/// <summary>
		/// Returns scientist lots whose title records name the given organization either as
		/// organization or as faculty, with the scientist commit in state 3, 4, 1, 2 or 6. The
		/// current user is not checked. With no union or distinct, a scientist appears once per
		/// matching row.
		/// </summary>
		public IEnumerable<int> GetOrganizationScientistsIds(int organizationLotId)
		{
			// String.Format writes the five state values into the SQL text as fixed literals,
			// while the organization id stays a query parameter.
			var sqlQuery = String.Format(@"
									select ScientistCommit.LotId 
									from ScientistAcademicTitle
										inner join ScientistAcademicTitlePart
											on ScientistAcademicTitle.Id = ScientistAcademicTitlePart.EntityId
										inner join ScientistCommit 
											on ScientistAcademicTitlePart.CommitId = ScientistCommit.Id
										and ScientistCommit.State in ({0},{1},{2},{3}, {4})                      
									where ScientistAcademicTitle.OrganizationLotId = @organizationLotId or
										  ScientistAcademicTitle.OrganizationFacultyLotId = @organizationLotId",
									3, 4, 1, 2, 6);
			
			using (var conn = new SqlConnection(ConfigurationProvider.Configuration.MainDbConnectionString))
			{
				return conn.Query<int>(sqlQuery, new
							{
								organizationLotId                        
							});
			}
		}

		/// <summary>
		/// Lists lot ids of the given type that the user may reach, including inherited rights. The
		/// branch chosen by lotType decides how those rights are derived.
		/// </summary>
		public IEnumerable<int> GetAuthorizedLotIds(Type lotType)
		{
			string sqlQuery = null;
			if (lotType == typeof(OrganizationLot))
			{
				// Organization lots are the user's own lots plus lots whose state-3-or-4 commit
				// names one of them. Only one level is followed, unlike
				// GetPermitedInstitutionsWithParent.
				sqlQuery = @"select oc.LotId from OrganizationLotUser olu
										inner join OrganizationBasic ob		   
											on olu.LotId = ob.OrganizationLotId
										inner join OrganizationBasicPart obp
											on obp.EntityId = ob.Id and (obp.State = 3 or obp.State = 4)
										inner join OrganizationCommit oc
											on oc.Id = obp.Id and (oc.State = 3 or oc.State = 4)
									where UserId = @userId
									union
									select olu.LotId from OrganizationLotUser olu
									where UserId = @userId";
			}
			else if (lotType == typeof(FinancingOrganizationLot) || lotType == typeof(FinancedOrganizationLot) || lotType == typeof(FinancedPersonLot) || lotType == typeof(ComplexLot))
			{
				sqlQuery = "select LotId from " + lotType.Name + "User where UserId = @userId";
			}
			else if (lotType == typeof(ProjectLot) || lotType == typeof(PurposeLot) || lotType == typeof(ResultLot))
			{
				// The type name supplies both the joined table and the owner of the parent column.
				// For ProjectLot the query joins ProjectLot on alls.LotId = ProjectLot.ParentLotId
				// and returns ProjectLot.Id, so every project under any organization in the alls
				// set is listed.
				sqlQuery = @"
									select " + lotType.Name + @".Id
									from (select oc.LotId, olu.UserId from OrganizationLotUser olu
												inner join OrganizationBasic ob		   
													on olu.LotId = ob.OrganizationLotId
												inner join OrganizationBasicPart obp
													on obp.EntityId = ob.Id and (obp.State = 3 or obp.State = 4)
												inner join OrganizationCommit oc
													on oc.Id = obp.Id and (oc.State = 3 or oc.State = 4)
											where UserId = @userId
											union
									select olu.LotId, olu.UserId from OrganizationLotUser olu
											where UserId = @userId) as alls
										inner join " + lotType.Name + @"
											on alls.LotId = " + lotType.Name + @".ParentLotId
										where alls.UserId = @userId";
			}
			else if (lotType == typeof(CompetitionLot) || lotType == typeof(ProgramLot))
			{
				// Competition and program lots are listed when their ParentLotId is a financing
				// organization lot linked to the user.
				sqlQuery = @"
										select " + lotType.Name + @".Id
										from FinancingOrganizationLotUser
											inner join " + lotType.Name + @"
												on FinancingOrganizationLotUser.LotId = " + lotType.Name + @".ParentLotId
										where FinancingOrganizationLotUser.UserId = @userId";
			}
			else if (lotType == typeof(ScientistLot))
			{
				// Three sources are joined by union: title records naming a user's lot as
				// organization or faculty, rank records naming it as organization only, and direct
				// ScientistLotUser links. Placeholders 0 to 4 and 5 to 9 receive the same five
				// states.
				sqlQuery = String.Format(@"
									select ScientistCommit.LotId 
									from ScientistAcademicTitle
										inner join ScientistAcademicTitlePart
											on ScientistAcademicTitle.Id = ScientistAcademicTitlePart.EntityId
										inner join ScientistCommit 
											on ScientistAcademicTitlePart.CommitId = ScientistCommit.Id
										and ScientistCommit.State in ({0},{1},{2},{3}, {4})
										inner join OrganizationLotUser
											on OrganizationLotUser.LotId = ScientistAcademicTitle.OrganizationLotId or
											   OrganizationLotUser.LotId = ScientistAcademicTitle.OrganizationFacultyLotId
									where UserId = @userId

									union
									select ScientistCommit.LotId 
									from ScientistAcademicRank
										inner join ScientistAcademicRankPart
											on ScientistAcademicRank.Id = ScientistAcademicRankPart.EntityId
										inner join ScientistCommit 
											on ScientistAcademicRankPart.CommitId = ScientistCommit.Id
										and ScientistCommit.State in ({5},{6},{7},{8}, {9})
										inner join OrganizationLotUser
											on OrganizationLotUser.LotId = ScientistAcademicRank.OrganizationLotId
									where UserId = @userId

									union
									select LotId 
									from ScientistLotUser 
									where UserId = @userId",
									3, 4, 1, 2, 6,
									3, 4, 1, 2, 6);
			}

			using (var conn = new SqlConnection(ConfigurationProvider.Configuration.MainDbConnectionString))
			{
				return conn.Query<int>(sqlQuery, new
				{
					userId = userContext.UserId
				});
			}
		}




		
		/// <summary>
		/// Works in reverse of the lot lookups: returns the user ids directly linked to one lot in
		/// the type's link table, with no inherited access. The table name is built from
		/// lotType.Name in the same way.
		/// </summary>
		public IEnumerable<int> GetAuthorizedUserIds(Type lotType, int lotId)
		{
			var sqlQuery = "select UserId from " + lotType.Name + "User where LotId = @lotId";

			using (var conn = new SqlConnection(ConfigurationProvider.Configuration.MainDbConnectionString))
			{
				return conn.Query<int>(sqlQuery, new
				{
					lotId
				});
			}
		}
		

		/// <summary>
		/// Checks a single lot using the same branches as GetAuthorizedLotIds, each filtered to
		/// lotId, and treats a positive scalar as permission.
		/// </summary>
		internal bool HasPermission(int lotId, Type lotType)
		{
			string sqlQuery = null;

			if (lotType == typeof(OrganizationLot))
			{
				// This branch also admits commit state 1, which the listing queries do not. It
				// matches the lot either as the referenced organization or as the committing lot.
				// It selects lot ids rather than a count, so the scalar compared later is the
				// first returned LotId.
				sqlQuery = @"select oc.LotId from OrganizationLotUser olu
										inner join OrganizationBasic ob		   
											on olu.LotId = ob.OrganizationLotId
										inner join OrganizationBasicPart obp
											on obp.EntityId = ob.Id and (obp.State = 3 or obp.State = 4)
										inner join OrganizationCommit oc
											on oc.Id = obp.Id and (oc.State = 3 or oc.State = 4 or oc.state = 1)
									where UserId = @userId and (ob.OrganizationLotId = @lotId or oc.LotId = @lotId)
									union
									select olu.LotId from OrganizationLotUser olu
									where UserId = @userId and LotId = @lotId";
			}
			else if (lotType == typeof(FinancingOrganizationLot) || lotType == typeof(FinancedOrganizationLot) || lotType == typeof(FinancedPersonLot) || lotType == typeof(ComplexLot))
			{
				sqlQuery = @"select count(*) from " + lotType.Name + "User where LotId = @lotId and UserId = @userId";
			}
			else if (lotType == typeof(ProjectLot) || lotType == typeof(PurposeLot) || lotType == typeof(ResultLot))
			{
				sqlQuery = @"
										select count(*) 
										from (select oc.LotId, olu.UserId from OrganizationLotUser olu
													inner join OrganizationBasic ob		   
														on olu.LotId = ob.OrganizationLotId
													inner join OrganizationBasicPart obp
														on obp.EntityId = ob.Id and (obp.State = 3 or obp.State = 4)
													inner join OrganizationCommit oc
														on oc.Id = obp.Id and (oc.State = 3 or oc.State = 4)
												where UserId = @userId
												union
									select olu.LotId, olu.UserId from OrganizationLotUser olu
												where UserId = @userId) as alls
											inner join " + lotType.Name + @"
												on alls.LotId = " + lotType.Name + @".ParentLotId
											where " + lotType.Name + @".Id = @lotId 
												and alls.UserId = @userId";
			}
			else if (lotType == typeof(CompetitionLot) || lotType == typeof(ProgramLot))
			{
				sqlQuery = @"
										select count(*) 
										from FinancingOrganizationLotUser
											inner join " + lotType.Name + @"
												on FinancingOrganizationLotUser.LotId = " + lotType.Name + @".ParentLotId
										where " + lotType.Name + @".Id = @lotId 
											and FinancingOrganizationLotUser.UserId = @userId";
			}
			else if (lotType == typeof(ScientistLot))
			{
				// The three-source union is wrapped in a derived table so that count(*) counts the
				// distinct matching lot ids. Because every source filters on lotId, that count is
				// at most one.
				sqlQuery = String.Format(@"
									select count(*) from (
										select ScientistCommit.LotId 
										from ScientistAcademicTitle
											inner join ScientistAcademicTitlePart
												on ScientistAcademicTitle.Id = ScientistAcademicTitlePart.EntityId
											inner join ScientistCommit 
												on ScientistAcademicTitlePart.CommitId = ScientistCommit.Id
											and ScientistCommit.State in ({0},{1},{2},{3}, {4})
											inner join OrganizationLotUser
												on OrganizationLotUser.LotId = ScientistAcademicTitle.OrganizationLotId or
												   OrganizationLotUser.LotId = ScientistAcademicTitle.OrganizationFacultyLotId
										where UserId = @userId
											and ScientistCommit.LotId = @lotId
										union
										select ScientistCommit.LotId 
										from ScientistAcademicRank
											inner join ScientistAcademicRankPart
												on ScientistAcademicRank.Id = ScientistAcademicRankPart.EntityId
											inner join ScientistCommit 
												on ScientistAcademicRankPart.CommitId = ScientistCommit.Id
											and ScientistCommit.State in ({5},{6},{7},{8}, {9})
											inner join OrganizationLotUser
												on OrganizationLotUser.LotId = ScientistAcademicRank.OrganizationLotId
										where UserId = @userId
											and ScientistCommit.LotId = @lotId
										union
										select LotId 
										from ScientistLotUser 
										where UserId = @userId
											and LotId = @lotId
									) as result",
									3, 4, 1, 2, 6, 
									3, 4, 1, 2, 6);
			}

			using (var conn = new SqlConnection(ConfigurationProvider.Configuration.MainDbConnectionString))
			{
				// Dapper's ExecuteScalar reads the first column of the first row. When no row
				// comes back it yields 0 for int, so no match gives false.
				var hasPermission = conn.ExecuteScalar<int>(sqlQuery, new
				{
					lotId,
					userId = userContext.UserId
				}) > 0;
				return hasPermission;
			}
		}
		
		public bool HasAnyOrganizationLotPermission(List<int> lotIds)
		{
			var sqlQuery = @"select oc.LotId from OrganizationLotUser olu
										inner join OrganizationBasic ob		   
											on olu.LotId = ob.OrganizationLotId
										inner join OrganizationBasicPart obp
											on obp.EntityId = ob.Id and (obp.State = 3 or obp.State = 4)
										inner join OrganizationCommit oc
											on oc.Id = obp.Id and (oc.State = 3 or oc.State = 4)
									where UserId = @userId and (ob.OrganizationLotId in @lotIds or oc.LotId in @lotIds)
									union
									select olu.LotId from OrganizationLotUser olu
									where UserId = @userId and olu.LotId in @lotIds";
			using (var conn = new SqlConnection(ConfigurationProvider.Configuration.MainDbConnectionString))
			{
				return conn.ExecuteScalar<int>(sqlQuery, new
				{
					lotIds, 
					userId = userContext.UserId
				}) > 0;
			}
		}

		/// <summary>
		/// Tests whether the user has any link of the given kind. The type-specific query is
		/// wrapped in exists, so the database can stop at the first row and the scalar is 1 or 0,
		/// read as bool. The scientist branch uses title records and direct links but not rank
		/// records.
		/// </summary>
		public bool HasAnyLotPermission(Type lotType)
		{
			string sqlQuery = null;

			if (lotType == typeof(OrganizationLot) || lotType == typeof(FinancingOrganizationLot) || lotType == typeof(FinancedOrganizationLot) || lotType == typeof(FinancedPersonLot) || lotType == typeof(ComplexLot))
			{
				// top(1) * only feeds the exists check, so the selected columns do not affect the
				// result.
				sqlQuery = @"select top(1) * from " + lotType.Name + "User where UserId = @userId";
			}
			else if (lotType == typeof(ScientistLot))
			{
				sqlQuery = String.Format(@"
									select top(1) * from (
										select ScientistCommit.LotId 
										from ScientistAcademicTitle
											inner join ScientistAcademicTitlePart
												on ScientistAcademicTitle.Id = ScientistAcademicTitlePart.EntityId
											inner join ScientistCommit 
												on ScientistAcademicTitlePart.CommitId = ScientistCommit.Id
											and ScientistCommit.State in ({0},{1},{2}, {3}, {4})
											inner join OrganizationLotUser
												on OrganizationLotUser.LotId = ScientistAcademicTitle.OrganizationLotId  or
												   OrganizationLotUser.LotId = ScientistAcademicTitle.OrganizationFacultyLotId
										where UserId = @userId                      
										union
										select LotId 
										from ScientistLotUser 
										where UserId = @userId                      
									) as result",
									3, 4, 1, 2, 6);
			}
			using (var conn = new SqlConnection(ConfigurationProvider.Configuration.MainDbConnectionString))
			{
				string sql = @"select case when exists(" + sqlQuery + ") then 1 else 0 end";
				return conn.ExecuteScalar<bool>(sql, new
				{
					userId = userContext.UserId
				});
			}
		}
	}
}
