/*
 * Read-only access to the separate dissertations register database, a PostgreSQL store queried
 * with Npgsql and Dapper. Each method opens its own connection from the configured connection
 * string and runs one SQL statement. Dapper maps the selected columns, by alias, onto RdEntityData
 * or RegisterDissertationsSearchResult properties. Every query is limited to rows with state 3 or
 * 4, and if a query throws, the method returns what it held before the call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.Entity;
using Npgsql;
using Dapper;
using LanriZa.RegisterDissertationsIntegrationModule.Models;

namespace LanriZa.RegisterDissertationsIntegrationModule
{
	public class RdRepository

	{
		/// <summary>
		/// Returns an empty list for a null or blank pattern or when the query throws.
		/// </summary>
		public IEnumerable<RegisterDissertationsSearchResult> Search(string searchPattern)
		{
			var results = new List<RegisterDissertationsSearchResult>();

			if (!string.IsNullOrWhiteSpace(searchPattern))
			{
				var sql = "";

				// Split() with no arguments breaks on whitespace, and repeated spaces produce
				// empty tokens that count toward the branch chosen below.
				var pattern = searchPattern.Split().ToList();

				// Three tokens are matched as first, middle and last name, in either the main or
				// the alt name columns; two tokens as first plus middle or first plus last.
				if (pattern.Count == 3)
				{
					sql += @"((LOWER(p.firstname) like LOWER(@p1) and LOWER(p.middlename) like LOWER(@p2) and LOWER(p.lastname) like LOWER(@p3))
						or (LOWER(p.firstnamealt) like LOWER(@p1) and LOWER(p.middlenamealt) like LOWER(@p2) and LOWER(p.lastnamealt) like LOWER(@p3)))";
				}
				else
					if (pattern.Count == 2)
				{
					sql += @"((LOWER(p.firstname) like LOWER(@p1) and LOWER(p.middlename) like LOWER(@p2))
						or (LOWER(p.firstnamealt) like LOWER(@p1) and LOWER(p.middlenamealt) like LOWER(@p2))
						or (LOWER(p.firstname) like LOWER(@p1) and LOWER(p.lastname) like LOWER(@p2))
						or (LOWER(p.firstnamealt) like LOWER(@p1) and LOWER(p.lastnamealt) like LOWER(@p2)))";
				}
				else
						if (pattern.Count == 1)
				{
					// A single token may match any name column, or the uin column, which is
					// compared without LOWER.
					sql += @"(LOWER(p.firstname) like LOWER(@p1) or LOWER(p.firstnamealt) like LOWER(@p1) or LOWER(p.lastname) like LOWER(@p1) or LOWER(p.lastnamealt) like LOWER(@p1)
					or LOWER(p.middlename) like LOWER(@p1) or LOWER(p.middlenamealt) like LOWER(@p1) or p.uin like @p1)";
				}
				else
				{
					// Four or more tokens give a condition that is always false, so the query
					// returns no rows.
					sql += "false";
				}

				// Rows are grouped per commit, and string_agg(distinct …) joins differing names,
				// degree types and rank types into one comma-separated value each.
				var query = @"
                    select rs.lotid as RasLotId, string_agg(distinct concat_ws(' ', p.firstname, p.middlename, p.lastname), ',') as PersonName, string_agg(distinct acdt.name, ',') as AcademicRankName,string_agg(distinct acrt.name, ',') as AcademicTitleName  from rascommit rs
						left join academicdegreepart acdp on rs.id = acdp.commitid and (acdp.state = 3 or acdp.state = 4)
						left join academicdegree acd on acd.id = acdp.entityid
						left join academicdegreetype acdt on acd.AcademicDegreeTypeId = acdt.id
						left join academicrankpart acrp on acrp.commitid = rs.id and (acrp.state = 3 or acrp.state = 4)
						left join academicrank acr on acr.id = acrp.entityid
						left join academicranktype acrt on acr.academicranktypeid = acrt.id
						left join personpart as pp on pp.id = rs.id and (pp.state = 3 or pp.state = 4)
						left join person as p on p.id = pp.entityid
						where (rs.state = 3 or rs.state = 4) and " + sql + " \r\n\t\t\t\t\t\tgroup by rs.id";


				try
				{
					using (var connection = new NpgsqlConnection(Infrastructure.Configuration.ConfigurationProvider.Configuration.RegisterDissertationsConnectionString))
					{
						// Each token is wrapped as a LIKE substring, e.g. "ab cd" gives p1 "%ab%",
						// p2 "%cd%" and p3 ""; unused parameters are still sent because the
						// statement names only those it needs.
						results = connection.Query<RegisterDissertationsSearchResult>(
							query,
							new
							{
								p1 = pattern.ElementAtOrDefault(0) != null ? "%" + pattern[0] + "%" : "",
								p2 = pattern.ElementAtOrDefault(1) != null ? "%" + pattern[1] + "%" : "",
								p3 = pattern.ElementAtOrDefault(2) != null ? "%" + pattern[2] + "%" : ""

							}).ToList();
					}
				}
				catch (Exception)
				{ }
			}

			return results;
		}

		/// <summary>
		/// The argument is matched against rascommit.lotid. Dapper's QueryFirstOrDefault yields
		/// null when no row matches, while a thrown query leaves the blank object created first.
		/// </summary>
		public RdEntityData GetData(int personId)
		{
			var results = new RdEntityData();

			var query = @"
                    select concat_ws(' ', p.firstname, p.middlename, p.lastname) as PersonName from rascommit as rc
				    left join personpart as pp on pp.id = rc.id and (pp.state = 3 or pp.state = 4)
					left join person as p on p.id = pp.entityid
					where (rc.state = 3 or rc.state = 4) and rc.lotid = @registerdisertationid
                ";

			try
			{
				using (var connection = new NpgsqlConnection(Infrastructure.Configuration.ConfigurationProvider.Configuration.RegisterDissertationsConnectionString))
				{
					results = connection.QueryFirstOrDefault<RdEntityData>(
						query,
						new
						{
							registerdisertationid = personId
						});
				}
			}
			catch (Exception)
			{ }

			return results;
		}

		/// <summary>
		/// Lists the degree records for the given register lot. Because the joins are left joins, a
		/// commit with no qualifying degree part still yields a row with null degree columns.
		/// </summary>
		public ICollection<RdEntityData> GetScientistAcademicRank(int personId)
		{
			List<RdEntityData> results = new List<RdEntityData>();

			var query = @"select acdt.name as HonorisName, acd.diplomanumber as DiplomNumber, acd.protocolnumber as ProtocolNumber, acd.protocoldate as ProtocolDate,
					ra.name as ProfesionalDirection, ra.code as ProfesionalDirectionCode, acd.diplomadate as DiplomDate, diss.title as DiplomSubject
					from rascommit as rc
				    left join academicdegreepart acdp on rc.id = acdp.commitid and (acdp.state = 3 or acdp.state = 4)
					left join academicdegree acd on acd.id = acdp.entityid
					left join academicdegreetype acdt on acd.academicdegreetypeid = acdt.id
			        left join researcharea ra on acd.researchareaid = ra.id
					left join dissertation as diss on diss.id = acd.id
					where (rc.state = 3 or rc.state = 4) and rc.lotid = @raslotid";

			try
			{
				using (var connection = new NpgsqlConnection(Infrastructure.Configuration.ConfigurationProvider.Configuration.RegisterDissertationsConnectionString))
				{
					results = connection.Query<RdEntityData>(
						query,
						new
						{
							raslotid = personId
						}).ToList();
				}
			}
			catch (Exception)
			{ }

			return results;
		}

		/// <summary>
		/// Same shape over the rank tables: the contract number and date are placed in DiplomNumber
		/// and DiplomDate and the institution name in UniversityName.
		/// </summary>
		public ICollection<RdEntityData> GetScientistAcademicTitle(int personId)
		{
			List<RdEntityData> results = new List<RdEntityData>();

			var query = @"select acdt.name as HonorisName, acd.numberofcontract as DiplomNumber, acd.protocolnumber as ProtocolNumber, acd.protocoldate as ProtocolDate,
					ra.name as ProfesionalDirection, ra.code as ProfesionalDirectionCode, acd.dateofcontract as DiplomDate, inst.name as UniversityName
					from rascommit as rc
				    left join academicrankpart acdp on rc.id = acdp.commitid and (acdp.state = 3 or acdp.state = 4)
					left join academicrank acd on acd.id = acdp.entityid
					left join academicranktype acdt on acd.academicranktypeid = acdt.id
			        left join researcharea ra on acd.researchareaid = ra.id
					left join institution as inst on inst.id = acd.institutionid
					where (rc.state = 3 or rc.state = 4) and rc.lotid = @raslotid";

			try
			{
				using (var connection = new NpgsqlConnection(Infrastructure.Configuration.ConfigurationProvider.Configuration.RegisterDissertationsConnectionString))
				{
					results = connection.Query<RdEntityData>(
						query,
						new
						{
							raslotid = personId
						}).ToList();
				}
			}
			catch (Exception)
			{ }

			return results;
		}

		/// <summary>
		/// Property names match the column aliases in Search's select, which is how Dapper fills
		/// them.
		/// </summary>
		public class RegisterDissertationsSearchResult
		{
			public int RasLotId { get; set; }
			public string PersonName { get; set; }
			public string AcademicTitleName { get; set; }
			public string AcademicRankName { get; set; }
		}
	}
}
