/*
 * Runs the public searches by building SQL text for each kind of record and running it through
 * Dapper on a new SqlConnection per call. The joined rows are turned into object graphs. Each
 * search starts from a commit table left-joined to its part and entity tables and keeps rows whose
 * State is 3 or 4. It then appends one "and" clause for each filter field that is set. With
 * hasOnlyTotalCount, ReplaceFirstOccurrence turns the first "*" into "count(*)" and only the total
 * is returned. Otherwise AppendPaging adds ordering and paging and the rows are mapped. Results
 * and complexes run a second query for the ids they return, and scientists come from an HTTP
 * service instead.
 */
using AbInfrastructure.EntityData.Models;
using Dapper;
using Newtonsoft.Json;
using LanriZa.CompetitionModule.Dtos;
using LanriZa.CompetitionModule.Models;
using LanriZa.ComplexModule.Dtos;
using LanriZa.ComplexModule.Enums;
using LanriZa.ComplexModule.Models;
using LanriZa.FinancedOrganizationModule.Dtos;
using LanriZa.FinancedOrganizationModule.Models;
using LanriZa.FinancedOrganizationModule.Models.Parts;
using LanriZa.FinancedPersonModule.Dtos;
using LanriZa.FinancedPersonModule.Models;
using LanriZa.FinancingOrganizationModule.Dtos;
using LanriZa.FinancingOrganizationModule.Models;
using LanriZa.FinancingOrganizationModule.Models.Parts;
using LanriZa.IndicatorsModule.Models;
using LanriZa.IndicatorsModule.Nomenclatures;
using LanriZa.Infrastructure.Configuration;
using LanriZa.Infrastructure.DomainValidation;
using LanriZa.Lots.ProjectModule.Enums;
using LanriZa.Lots.ResultModule.Models;
using LanriZa.Nomenclatures.Models;
using LanriZa.OrganizationModule;
using LanriZa.OrganizationModule.Dtos;
using LanriZa.OrganizationModule.Models;
using LanriZa.ProgramModule.Dtos;
using LanriZa.ProgramModule.Models;
using LanriZa.ProjectModule.Dtos;
using LanriZa.ProjectModule.Models;
using LanriZa.PurposeModule.Dtos;
using LanriZa.PurposeModule.Models;
using LanriZa.ResultModule.Dtos;
using LanriZa.ResultModule.Models;
using LanriZa.ScientistModule.Dtos;
using LanriZa.Portal.PublicSearch.RasDtos;
using System;
using System.Collections.Generic;
using SqlConnection = SqlClient.SqlConnection;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;

namespace LanriZa.Portal.PublicSearch
{
    using LanriZa.Portal.PublicSearch.RasDtos;

    /// <summary>
    /// Every search method that takes hasOnlyTotalCount returns a pair with one side filled: (null,
    /// count) in count mode, otherwise (items, null). The class holds no fields, so nothing is
    /// shared between calls, and each method opens and disposes its own connection.
    /// </summary>
    public class PublicLotService : Services.IPublicLotService
    {
        /// <summary>
        /// Returns the Id of the row for the given lot whose State is 3 or 4, taken from the table
        /// named after commitType. Type.Name is the simple class name without namespace, so the
        /// table must carry exactly that name.
        /// </summary>
        public int GetActualCommit(int lotId, Type commitType)
        {
            // Both values are interpolated into the text rather than sent as parameters. lotId is
            // an int, so it appears as plain digits.
            var query = $@"Select Id from {commitType.Name}
                           where LotId = {lotId} and
                                 (State = 3 or
                                 State = 4)";

            // The connection is created closed. Dapper opens it for the query and closes it again,
            // and the using block disposes it afterwards.
            using (var connection = new SqlConnection(ConfigurationProvider.Configuration.MainDbConnectionString))
            {
                // SingleOrDefault yields 0 when the lot has no row in State 3 or 4 and throws when
                // more than one row matches. The method therefore requires at most one such commit
                // per lot.
                return connection.Query<int>(query).SingleOrDefault();
            }
        }

        /// <summary>
        /// Text filters match anywhere inside a column, through LIKE '%value%', and most test both
        /// a main and an Alt column. All clauses are joined with AND, so every extra field narrows
        /// the result. filter.ProjectCommitIds must be non-null, because its Count is read for the
        /// parameter object even when the project clause is not appended.
        /// </summary>
        public (IEnumerable<OrganizationCommit> results, int? totalCount) GetOrganizations(OrganizationFilterDto filter, bool hasOnlyTotalCount = false)
        {
            using (var connection = new SqlConnection(ConfigurationProvider.Configuration.MainDbConnectionString))
            {
                // The join order fixes the seven objects the multi-mapping below receives: commit,
                // basic part, basic entity, additional part, additional entity,
                // financing-information part and its entity. ob.IsActive = 1 is also false
                // whenever the basic entity row is missing. Because of that, the left joins to obp
                // and ob act like inner joins for this search.
                var query = $@"select * from {nameof(OrganizationCommit)} oc
                left join {nameof(OrganizationBasicPart)} obp on oc.Id = obp.Id
                left join {nameof(OrganizationBasic)} ob on obp.EntityId = ob.Id
                left join {nameof(OrganizationAdditionalPart)} oap on oc.Id = oap.Id
                left join {nameof(OrganizationAdditional)} oa on oap.EntityId = oa.Id
                left join {nameof(OrganizationFinancingInformationPart)} ofip on oc.Id = ofip.Id
                left join {nameof(OrganizationFinancingInformation)} ofi on ofip.EntityId = ofi.Id
                where (oc.State = 3 or
                      oc.State = 4) and
                      ob.IsActive = {1} ";

                // A null Uic is compared as '' through IsNull, so such rows fail any non-empty
                // filter. For example, filter '123' keeps every organization whose Uic contains
                // 123 anywhere.
                if (!string.IsNullOrEmpty(filter.Uic))
                {
                    // The value is passed as the @Uic parameter and concatenated with '%' inside
                    // SQL, so the filter text itself is never formatted into the query.
                    query += @" and IsNull(ob.Uic, '') like '%' + @Uic + '%'";
                }

                if (!string.IsNullOrEmpty(filter.OrganizationName))
                {
                    // A match in either Name or NameAlt is enough for the row to pass.
                    query += @"  and (IsNull(ob.Name, '') like '%' + @OrganizationName + '%' or
                        IsNull(ob.NameAlt, '') like '%' + @OrganizationName+ '%')";
                }

                if (!string.IsNullOrEmpty(filter.OrganizationKeywords))
                {
                    // Keywords live on the additional entity. An organization without an
                    // additional part has null oa columns, which IsNull turns into '', so it fails
                    // a non-empty keyword filter.
                    query += @" and (IsNull(oa.KeyWords, '') like '%' + @OrganizationKeywords + '%' or
                        IsNull(oa.KeyWordsAlt, '') like '%' + @OrganizationKeywords + '%')";
                }

                if (!string.IsNullOrEmpty(filter.OrganizationDescription))
                {
                    // Same pattern as the keyword filter, on the activity description columns of
                    // the additional entity.
                    query += @" and (IsNull(oa.ActivityDescription, '') like '%' + @OrganizationDescription + '%' or
                        IsNull(oa.ActivityDescriptionAlt, '') like '%' + @OrganizationDescription + '%')";
                }

                if (!string.IsNullOrEmpty(filter.Equipment))
                {
                    // A correlated subquery counts this commit's EquipmentPart rows whose
                    // Equipment Name or NameAlt contains the text. The "> 0" makes it an existence
                    // test: one matching item is enough, and several matches do not add duplicate
                    // organization rows.
                    query += $@" and (select count(*) from EquipmentPart ep
                                left join Equipment e on ep.EntityId = e.Id
                                where ep.CommitId = oc.Id and
                                      (IsNull(e.Name, '') like '%' + @Equipment + '%' or
                                       IsNull(e.NameAlt, '') like '%' + @Equipment + '%')) > 0";
                }

                if (filter.ProjectCommitIds.Count != 0)
                {
                    // Counts how many of the given project commits have an OrganizationLotId equal
                    // to this organization's lot, and requires that count to equal the number of
                    // ids passed. For example, ids [10, 11] give @projectCommitCnt 2, so the
                    // organization passes only if both projects point to its lot. Dapper expands
                    // @projectCommitIds into a parenthesised parameter list. Repeated ids count
                    // twice in @projectCommitCnt but only once in the subquery, so a list with
                    // duplicates matches nothing.
                    query += $" and (select count(*) from {nameof(ProjectCommit)} pc" +
                           $@"
                           left join {nameof(ProjectBasicPart)} pbp on pc.Id = pbp.Id
                           left join {nameof(ProjectBasic)} pb on pbp.EntityId = pb.Id
                           where pc.Id in @projectCommitIds and
                                 pb.OrganizationLotId = oc.LotId) = @projectCommitCnt";
                }

                if (filter.ResearchAreaId != null)
                {
                    // Reads the chosen research area first, only to get its Code. Single throws
                    // when the Id matches no row. The Code is then written into the LIKE pattern
                    // below, so an organization passes when any of its areas has a Code that
                    // starts with it. For example, Code '01' also accepts an area coded '0102'.
                    var researchArea = connection.Query<ResearchArea>($@"select * from {nameof(ResearchArea)} ra
                                      where ra.Id = @ResearchAreaId", new { ResearchAreaId = filter.ResearchAreaId}).Single();

                    query += $" and (select count(*) from {nameof(OrganizationResearchArea)} ora" +
                        $@"
                           left join {nameof(ResearchArea)} ra on ora.ResearchAreaId = ra.Id
                           where ora.OrganizationAdditionalId = oa.Id and
                                 ra.Code like '{researchArea.Code}%') > 0";
                }

                if (filter.KidCodeId != null)
                {
                    // Existence test over the KidCode links of the additional entity. The value
                    // goes in through the @KidCodeId parameter, and organizations without an
                    // additional part never pass it.
                    query += $" and (select count(*) from {nameof(OrganizationKidCode)} okc" +
                        $@"
                           left join {nameof(KidCode)} kc on okc.KidCodeId = kc.Id
                           where okc.OrganizationAdditionalId = oa.Id and
                                 kc.Id = @KidCodeId) > 0";
                }

                if (filter.OrganizationTypeId != null)
                {
                    // Exact match on the organization type of the basic entity.
                    query += $@" and ob.OrganizationTypeId = @OrganizationTypeId";
                }

                if (!string.IsNullOrEmpty(filter.FirstLetter))
                {
                    // Prefix match on Name or NameAlt, tried with both the lower- and upper-case
                    // form of FirstLetter so a case-sensitive collation still finds both. For
                    // example, 'b' becomes @FirstLetterLower 'b' and @FirstLetterUpper 'B'.
                    // FirstLetter is not limited to one character; 'ab' works as a two-character
                    // prefix.
                    query += @" and (IsNull(ob.Name, '') like @FirstLetterLower + '%' or IsNull(ob.NameAlt, '') like @FirstLetterLower + '%' or
                                   IsNull(ob.Name, '') like @FirstLetterUpper + '%' or IsNull(ob.NameAlt, '') like @FirstLetterUpper + '%') ";
                }

                if (filter.LotNumber != null)
                {
                    // Keeps the commit only if its own lot row carries the requested Number. The
                    // subquery joins on ol.Id = oc.LotId, so lots of other organizations cannot
                    // satisfy it.
                    query += $" and (select count(*) from {nameof(OrganizationLot)} ol" +
                      $@"
                           where ol.Number = @LotNumber and ol.Id = oc.LotId) > 0";
                }

                // Count mode returns before AppendPaging, so the total covers every match
                // regardless of Offset and Limit. Callers can pair it with a separate page
                // request.
                if (hasOnlyTotalCount)
                {
                    // The first "*" in the text is the one right after the leading "select", so
                    // "select * from ..." becomes "select count(*) from ...". Later stars, such as
                    // the inner count(*) subqueries, are left untouched. Putting any "*" earlier
                    // in the base query would break this replacement.
                    var totalCountQuery = $"{ReplaceFirstOccurrence(query, "*", "count(*)")}";
                    // This object and the one given to the page query carry the same members. A
                    // new filter clause needs its parameter added to both, or the mode missing it
                    // fails on an undeclared variable.
                    var totalCount = connection.QuerySingle<int>(totalCountQuery, new
                    {
                        projectCommitIds = filter.ProjectCommitIds,
                        projectCommitCnt = filter.ProjectCommitIds.Count,
                        Uic = filter.Uic,
                        OrganizationName = filter.OrganizationName,
                        OrganizationKeywords = filter.OrganizationKeywords,
                        OrganizationDescription = filter.OrganizationDescription,
                        Equipment = filter.Equipment,
                        KidCodeId = filter.KidCodeId != null ? filter.KidCodeId : null,
                        OrganizationTypeId = filter.OrganizationTypeId != null ? filter.OrganizationTypeId : null,
                        FirstLetterLower = string.IsNullOrEmpty(filter.FirstLetter) ? string.Empty : filter.FirstLetter.ToLower(),
                        FirstLetterUpper = string.IsNullOrEmpty(filter.FirstLetter) ? string.Empty : filter.FirstLetter.ToUpper(),
                        LotNumber = filter.LotNumber != null ? filter.LotNumber : null,
                    });

                    // Only the number is returned; the result side of the pair is null in count
                    // mode.
                    return (null, totalCount);
                }

                // The page is ordered by the basic entity's Name before OFFSET and FETCH are
                // applied.
                query = AppendPaging(query, filter.Offset, filter.Limit, "ob.Name");

                // Dapper starts a new object at every column named Id, yielding seven objects in
                // join order per row. The callback receives them and returns the commit as the
                // row's result.
                var organizations = connection.Query<OrganizationCommit, OrganizationBasicPart, OrganizationBasic, OrganizationAdditionalPart, OrganizationAdditional, OrganizationFinancingInformationPart, OrganizationFinancingInformation, OrganizationCommit>
                     (query, (organizationCommit, organizationBasicPart, organizationBasic, organizationAdditionalPart, organizationAdditional, organizationFinancingInformationPart, organizationFinancingInformation) =>
                     {
                         // The IsActive condition in WHERE ensures every returned row has both a
                         // basic part and a basic entity, so neither is null at this point.
                         organizationBasicPart.Entity = organizationBasic;
                         organizationCommit.OrganizationBasicPart = organizationBasicPart;
                         return organizationCommit;
                     },
                     new
                     {
                         projectCommitIds = filter.ProjectCommitIds,
                         projectCommitCnt = filter.ProjectCommitIds.Count,
                         Uic = filter.Uic,
                         OrganizationName = filter.OrganizationName,
                         OrganizationKeywords = filter.OrganizationKeywords,
                         OrganizationDescription = filter.OrganizationDescription,
                         Equipment = filter.Equipment,
                         KidCodeId = filter.KidCodeId != null ? filter.KidCodeId : null,
                         OrganizationTypeId = filter.OrganizationTypeId != null ? filter.OrganizationTypeId : null,
                         FirstLetterLower = string.IsNullOrEmpty(filter.FirstLetter) ? string.Empty : filter.FirstLetter.ToLower(),
                         FirstLetterUpper = string.IsNullOrEmpty(filter.FirstLetter) ? string.Empty : filter.FirstLetter.ToUpper(),
                         LotNumber = filter.LotNumber != null ? filter.LotNumber : null,
                     }, splitOn: "Id");

                // The enumerable is fully read already, since Dapper buffers by default, so it
                // stays usable after the connection is disposed.
                return (organizations, null);
            }
        }

        /// <summary>
        /// Searches financing organizations. The program and competition id lists use the same
        /// all-must-match counting as the project list in GetOrganizations: every listed program,
        /// and every listed competition, must name this commit's lot as its
        /// FinancingOrganizationLotId. Both lists must be non-null because their Count is always
        /// read for the parameters.
        /// </summary>
        public (IEnumerable<FinancingOrganizationCommit> results, int? totalCount) GetFinancingOrganizations(FinancingOrganizationFilterDto filter, bool hasOnlyTotalCount = false)
        {
            using (var connection = new SqlConnection(ConfigurationProvider.Configuration.MainDbConnectionString))
            {
                // There is no IsActive condition here, so commits lacking a basic part or entity
                // still come through the left joins.
                var query = $@"select * from {nameof(FinancingOrganizationCommit)} foc
                left join {nameof(FinancingOrganizationBasicPart)} fobp on foc.Id = fobp.Id
                left join {nameof(FinancingOrganizationBasic)} fob on fobp.EntityId = fob.Id
                where (foc.State = 3 or
                      foc.State = 4)";

                // A null Uic column becomes '' and fails any non-empty Uic filter.
                if (!string.IsNullOrEmpty(filter.Uic))
                {
                    query += @" and
                      IsNull(fob.Uic, '') like '%' + @Uic + '%'";
                }

                // Either the main or the Alt name may contain the text.
                if (!string.IsNullOrEmpty(filter.FinancingOrganizationName))
                {
                    query += $@" and
                      (IsNull(fob.Name, '') like '%' + @FinancingOrganizationName + '%' or
                          IsNull(fob.NameAlt, '') like '%' + @FinancingOrganizationName + '%')";
                }

                if (filter.ProgramCommitIds.Count != 0)
                {
                    // For example, programs [4, 9] give @programCommitCnt 2. A financing
                    // organization then passes only if both programs carry its lot as
                    // FinancingOrganizationLotId; with just one it counts 1 and is dropped.
                    query += $" and (select count(*) from {nameof(ProgramCommit)} pc" +
                                $@"
                                left join {nameof(ProgramBasicPart)} pbp on pc.Id = pbp.Id
                                left join {nameof(ProgramBasic)} pb on pbp.EntityId = pb.Id
                                where pc.Id in @programCommitIds and
                                        pb.FinancingOrganizationLotId = foc.LotId) = @programCommitCnt";
                }

                if (filter.CompetitionCommitIds.Count != 0)
                {
                    // Same counting as the program list, applied to competition commits. When both
                    // lists are given, both conditions must hold.
                    query += $" and (select count(*) from {nameof(CompetitionCommit)} cc" +
                                $@"
                                left join {nameof(CompetitionBasicPart)} cbp on cc.Id = cbp.Id
                                left join {nameof(CompetitionBasic)} cb on cbp.EntityId = cb.Id
                                where cc.Id in @competitionCommitIds and
                                        cb.FinancingOrganizationLotId = foc.LotId) = @competitionCommitCnt";
                }

                if (!string.IsNullOrEmpty(filter.FirstLetter))
                {
                    // Prefix match in both cases on Name and NameAlt. FirstLetterLower and
                    // FirstLetterUpper are '' only when the clause is absent.
                    query += @" and (IsNull(fob.Name, '') like @FirstLetterLower + '%' or IsNull(fob.NameAlt, '') like @FirstLetterLower + '%' or
                                   IsNull(fob.Name, '') like @FirstLetterUpper + '%' or IsNull(fob.NameAlt, '') like @FirstLetterUpper + '%') ";
                }

                if (filter.LotNumber != null)
                {
                    // Lot number test against this commit's own financing organization lot.
                    query += $" and (select count(*) from {nameof(FinancingOrganizationLot)} fol" +
                      $@"
                           where fol.Number = @LotNumber and fol.Id = foc.LotId) > 0";
                }

                if (hasOnlyTotalCount)
                {
                    // Same first-star replacement as in GetOrganizations. The count runs without
                    // paging and returns before the page query.
                    var totalCountQuery = $"{ReplaceFirstOccurrence(query, "*", "count(*)")}";
                    var totalCount = connection.QuerySingle<int>(totalCountQuery, new
                    {
                        programCommitIds = filter.ProgramCommitIds,
                        programCommitCnt = filter.ProgramCommitIds.Count,
                        competitionCommitIds = filter.CompetitionCommitIds,
                        competitionCommitCnt = filter.CompetitionCommitIds.Count,
                        FirstLetterLower = string.IsNullOrEmpty(filter.FirstLetter) ? string.Empty : filter.FirstLetter.ToLower(),
                        FirstLetterUpper = string.IsNullOrEmpty(filter.FirstLetter) ? string.Empty : filter.FirstLetter.ToUpper(),
                        LotNumber = filter.LotNumber != null ? filter.LotNumber : null,
                        Uic = filter.Uic,
                        FinancingOrganizationName = filter.FinancingOrganizationName
                    });

                    return (null, totalCount);
                }

                // Ordered by the financing organization's Name, then paged.
                query = AppendPaging(query, filter.Offset, filter.Limit, "fob.Name");

                // No splitOn is passed, so Dapper splits on its default column name "Id", as the
                // explicit calls elsewhere do. The callback sets properties on the basic part
                // without a check, so every commit is expected to have a basic part row.
                var financingOrganizations = connection.Query<FinancingOrganizationCommit, FinancingOrganizationBasicPart, FinancingOrganizationBasic, FinancingOrganizationCommit>
                     (query, (financingOrganizationCommit, financingOrganizationBasicPart, financingOrganizationBasic) =>
                     {
                         financingOrganizationBasicPart.Entity = financingOrganizationBasic;
                         financingOrganizationCommit.FinancingOrganizationBasicPart = financingOrganizationBasicPart;
                         return financingOrganizationCommit;
                     },
                     new
                     {
                         programCommitIds = filter.ProgramCommitIds,
                         programCommitCnt = filter.ProgramCommitIds.Count,
                         competitionCommitIds = filter.CompetitionCommitIds,
                         competitionCommitCnt = filter.CompetitionCommitIds.Count,
                         FirstLetterLower = string.IsNullOrEmpty(filter.FirstLetter) ? string.Empty : filter.FirstLetter.ToLower(),
                         FirstLetterUpper = string.IsNullOrEmpty(filter.FirstLetter) ? string.Empty : filter.FirstLetter.ToUpper(),
                         LotNumber = filter.LotNumber != null ? filter.LotNumber : null,
                         Uic = filter.Uic,
                         FinancingOrganizationName = filter.FinancingOrganizationName
                     });

                // Returns the mapped page; the count side stays null.
                return (financingOrganizations, null);
            }
        }

        /// <summary>
        /// Searches financed organizations using only the text, first-letter and lot-number
        /// filters. No id lists are read here.
        /// </summary>
        public (IEnumerable<FinancedOrganizationCommit> results, int? totalCount) GetFinancedOrganizations(FinancedOrganizationFilterDto filter, bool hasOnlyTotalCount = false)
        {
            using (var connection = new SqlConnection(ConfigurationProvider.Configuration.MainDbConnectionString))
            {
                // The base query keeps commits in State 3 or 4; text filters below test the basic
                // entity reached through the left joins.
                var query = $@"select * from {nameof(FinancedOrganizationCommit)} foc
                left join {nameof(FinancedOrganizationBasicPart)} fobp on foc.Id = fobp.Id
                left join {nameof(FinancedOrganizationBasic)} fob on fobp.EntityId = fob.Id
                 where (foc.State = 3 or
                      foc.State = 4)";

                // A null Uic column is compared as '' and fails any non-empty filter.
                if (!string.IsNullOrEmpty(filter.Uic))
                {
                    query += $@" and
                      IsNull(fob.Uic, '') like '%' + @Uic + '%'";
                }

                // Either the main or the Alt name may contain the text.
                if (!string.IsNullOrEmpty(filter.FinancedOrganizationName))
                {
                    query += $@" and
                      (IsNull(fob.Name, '') like '%' + @FinancedOrganizationName + '%' or
                          IsNull(fob.NameAlt, '') like '%' + @FinancedOrganizationName + '%')";
                }

                // Both case forms of the prefix are tried on both name columns.
                if (!string.IsNullOrEmpty(filter.FirstLetter))
                {
                    query += @" and (IsNull(fob.Name, '') like @FirstLetterLower + '%' or IsNull(fob.NameAlt, '') like @FirstLetterLower + '%' or
                                   IsNull(fob.Name, '') like @FirstLetterUpper + '%' or IsNull(fob.NameAlt, '') like @FirstLetterUpper + '%') ";
                }

                if (filter.LotNumber != null)
                {
                    // Requires the commit's own lot to carry the requested Number.
                    query += $" and (select count(*) from {nameof(FinancedOrganizationLot)} fol" +
                      $@"
                           where fol.Number = @LotNumber and fol.Id = foc.LotId) > 0";
                }

                if (hasOnlyTotalCount)
                {
                    // The count query takes the same parameters as the page query below, without
                    // paging.
                    var totalCountQuery = $"{ReplaceFirstOccurrence(query, "*", "count(*)")}";
                    var totalCount = connection.QuerySingle<int>(totalCountQuery, new
                    {
                        FirstLetterLower = string.IsNullOrEmpty(filter.FirstLetter) ? string.Empty : filter.FirstLetter.ToLower(),
                        FirstLetterUpper = string.IsNullOrEmpty(filter.FirstLetter) ? string.Empty : filter.FirstLetter.ToUpper(),
                        LotNumber = filter.LotNumber != null ? filter.LotNumber : null,
                        Uic = filter.Uic,
                        FinancedOrganizationName = filter.FinancedOrganizationName
                    });

                    return (null, totalCount);
                }

                // Ordered by the basic entity's Name, then paged.
                query = AppendPaging(query, filter.Offset, filter.Limit, "fob.Name");

                // Default split on "Id" gives commit, basic part and basic entity. The part is
                // dereferenced without a check.
                var financedOrganizations = connection.Query<FinancedOrganizationCommit, FinancedOrganizationBasicPart, FinancedOrganizationBasic, FinancedOrganizationCommit>
                     (query, (financedOrganizationCommit, financedOrganizationBasicPart, financedOrganizationBasic) =>
                     {
                         financedOrganizationBasicPart.Entity = financedOrganizationBasic;
                         financedOrganizationCommit.FinancedOrganizationBasicPart = financedOrganizationBasicPart;
                         return financedOrganizationCommit;
                     },
                     new
                     {
                         FirstLetterLower = string.IsNullOrEmpty(filter.FirstLetter) ? string.Empty : filter.FirstLetter.ToLower(),
                         FirstLetterUpper = string.IsNullOrEmpty(filter.FirstLetter) ? string.Empty : filter.FirstLetter.ToUpper(),
                         LotNumber = filter.LotNumber != null ? filter.LotNumber : null,
                         Uic = filter.Uic,
                         FinancedOrganizationName = filter.FinancedOrganizationName
                     });

                return (financedOrganizations, null);
            }
        }

        /// <summary>
        /// Searches financed persons. Unlike the other searches, the Uic and name conditions are
        /// always in WHERE instead of being added on demand.
        /// </summary>
        public (IEnumerable<FinancedPersonCommit> results, int? totalCount) GetFinancedPeople(FinancedPersonFilterDto filter, bool hasOnlyTotalCount = false)
        {
            using (var connection = new SqlConnection(ConfigurationProvider.Configuration.MainDbConnectionString))
            {
                // A null filter value is sent as '', so its pattern becomes '%%' and matches every
                // row, including rows with null columns, since IsNull turns those into ''. For
                // example, Uic null and name 'abc' lets the Uic test pass for all rows while the
                // name must contain 'abc'.
                var query = $@"select * from {nameof(FinancedPersonCommit)} fpc
                left join {nameof(FinancedPersonBasicPart)} fpbp on fpc.Id = fpbp.Id
                left join {nameof(FinancedPersonBasic)} fpb on fpbp.EntityId = fpb.Id
                where (fpc.State = 3 or
                      fpc.State = 4) and
                      IsNull(fpb.Uic, '') like '%' + @Uic + '%' and
                      (IsNull(fpb.Name, '') like '%' + @FinancedPersonName + '%' or
                         IsNull(fpb.NameAlt, '') like '%' + @FinancedPersonName + '%')";

                if (!string.IsNullOrEmpty(filter.FirstLetter))
                {
                    // This first-letter test checks only Name, not NameAlt, unlike the other
                    // searches.
                    query += @" and (IsNull(fpb.Name, '') like @FirstLetterLower + '%' or
                                   IsNull(fpb.Name, '') like @FirstLetterUpper + '%')";
                }

                // One parameter object serves both the count and the page query, so the two modes
                // always send the same values.
                var parameters = new
                {
                    Uic = filter.Uic ?? string.Empty,
                    FinancedPersonName = filter.FinancedPersonName ?? string.Empty,
                    FirstLetterLower = string.IsNullOrEmpty(filter.FirstLetter) ? string.Empty : filter.FirstLetter.ToLower(),
                    FirstLetterUpper = string.IsNullOrEmpty(filter.FirstLetter) ? string.Empty : filter.FirstLetter.ToUpper()
                };

                if (hasOnlyTotalCount)
                {
                    var totalCountQuery = $"{ReplaceFirstOccurrence(query, "*", "count(*)")}";
                    // The first "*" is the one after "select", giving "select count(*) from ..."
                    // over the unpaged query.
                    var totalCount = connection.QuerySingle<int>(totalCountQuery, parameters);

                    return (null, totalCount);
                }

                // Ordered by the person's Name, then paged.
                query = AppendPaging(query, filter.Offset, filter.Limit, "fpb.Name");

                var financedPersons = connection.Query<FinancedPersonCommit, FinancedPersonBasicPart, FinancedPersonBasic, FinancedPersonCommit>
                     (query, (financedPersonCommit, financedPersonBasicPart, financedPersonBasic) =>
                     {
                         // Uic is cleared on every mapped person before the list leaves the
                         // method, so callers never receive it even though it can be searched on.
                         financedPersonBasic.Uic = null;
                         financedPersonBasicPart.Entity = financedPersonBasic;
                         financedPersonCommit.FinancedPersonBasicPart = financedPersonBasicPart;
                         return financedPersonCommit;
                     }, parameters);

                // The list is read in full during the call because Dapper buffers by default.
                return (financedPersons, null);
            }
        }

        /// <summary>
        /// Delegates to GetScientistsFromRas; the database connection is not used for scientists.
        /// </summary>
        public async Task<SearchResultDto<ScientistCommitFromRasDto>> GetScientists(ScientistFilterDto filter)
        {
            return await GetScientistsFromRas(filter);
        }

        /// <summary>
        /// Sends the filter as a JSON POST to the configured "rasPortal" address plus a fixed
        /// search path and reads back a SearchResultDto. There is no count mode and no paging here.
        /// Whatever the filter object serializes to is what the remote search receives.
        /// </summary>
        private async Task<SearchResultDto<ScientistCommitFromRasDto>> GetScientistsFromRas(ScientistFilterDto filter)
        {
            // The validator is used only to report a body that cannot be deserialized.
            var validator = new DomainValidator();
            // A new HttpClient is created for this call and disposed at the end of the using
            // block.
            using (var client = new HttpClient())
            {
                var uriRas = new UriBuilder($"{ConfigurationProvider.Configuration.Urls["rasPortal"]}/api/reg/Public/Rnd/Search/Filtered");
                // The query string is parsed from the builder and assigned back, so any query
                // already part of the combined address is re-encoded before ToString builds the
                // final URL.
                var query = HttpUtility.ParseQueryString(uriRas.Query);
                uriRas.Query = query.ToString();
                var urlRas = uriRas.ToString();
                client.DefaultRequestHeaders.Accept.Clear();
                // PostAsJsonAsync serializes the filter as the JSON request body.
                var responseRas = await client.PostAsJsonAsync(urlRas, filter).ConfigureAwait(false);
                // A non-success status skips reading the body and falls through to the null
                // return.
                if (responseRas.IsSuccessStatusCode)
                {
                    var responseJson = await responseRas.Content.ReadAsStringAsync();
                    try
                    {
                        // Json.NET exceptions from a body that does not fit the DTO shape are
                        // caught below.
                        var response = JsonConvert.DeserializeObject<SearchResultDto<ScientistCommitFromRasDto>>(responseJson);
                        return response;
                    }
                    catch(Exception)
                    {
                        // Reports the failure with the RasScientist_CannotDeserialize code instead
                        // of letting the Json.NET exception propagate.
                        validator.ThrowErrorMessage(SystemErrorCode.RasScientist_CannotDeserialize);
                    }
                }
            }

            // Reached on a non-success status, and also if the validator call in the catch block
            // returns without throwing.
            return null;
        }

        /// <summary>
        /// Searches projects and returns each one with its owning organization, its financing
        /// information, and the primary competition and program named in that information.
        /// </summary>
        public (IEnumerable<ProjectCommit> results, int? totalCount) GetProjects(ProjectFilterDto filter, bool hasOnlyTotalCount = false)
        {
            using (var connection = new SqlConnection(ConfigurationProvider.Configuration.MainDbConnectionString))
            {
                // Both ids default to 0, but they are written into the SQL only when the filter
                // holds a value, so the 0 never reaches a query.
                var organizationLotId = filter.OrganizationLotId ?? 0;
                var projectTypeId = filter.ProjectTypeId ?? 0;
                // The organization, competition and program commits are limited to State 3 or 4
                // inside their ON clauses rather than in WHERE. A project without such a related
                // commit still appears, with nulls in those columns, instead of being dropped.
                var query = $@"select * from {nameof(ProjectCommit)} pc
                left join {nameof(ProjectBasicPart)} pbp on pc.Id = pbp.Id
                left join {nameof(ProjectBasic)} pb on pbp.EntityId = pb.Id
                left join {nameof(OrganizationCommit)} eoc on pb.OrganizationLotId = eoc.LotId
                      and (eoc.State = 3 or
                      eoc.State = 4)
                left join {nameof(OrganizationBasicPart)} eobp on eoc.Id = eobp.Id
                left join {nameof(OrganizationBasic)} eob on eobp.EntityId = eob.Id
                left join {nameof(ProjectFinancingInformationPart)} pfip on pc.Id = pfip.Id
                left join {nameof(ProjectFinancingInformation)} pfi on pfip.EntityId = pfi.Id
                left join {nameof(CompetitionCommit)} cc on pfi.CompetitionLotPrimaryFinancingId = cc.LotId and
                      (cc.State = 3 or
                       cc.State = 4)
                left join {nameof(CompetitionBasicPart)} cbp on cc.Id = cbp.Id
                left join {nameof(CompetitionBasic)} cb on cbp.EntityId = cb.Id
                left join {nameof(ProgramCommit)} progc on pfi.ProgramLotPrimaryFinancingId = progc.LotId and
                      (progc.State = 3 or
                       progc.State = 4)
                left join {nameof(ProgramBasicPart)} progbp on progc.Id = progbp.Id
                left join {nameof(ProgramBasic)} progb on progbp.EntityId = progb.Id
                where (pc.State = 3 or
                      pc.State = 4)";

                if (!string.IsNullOrEmpty(filter.ProjectName))
                {
                    // Either the main or the Alt name may contain the text.
                    query += $@" and
                      (IsNull(pb.Name, '') like '%' + @ProjectName + '%' or
                            IsNull(pb.NameAlt, '') like '%' + @ProjectName + '%')";
                }

                if (!string.IsNullOrEmpty(filter.ProjectKeywords))
                {
                    // Keyword search on the project's own basic entity, in either language column.
                    query += $@" and
                      (IsNull(pb.KeyWords, '') like '%' + @ProjectKeywords + '%' or
                            IsNull(pb.KeyWordsAlt, '') like '%' + @ProjectKeywords + '%')";
                }

                if (!string.IsNullOrEmpty(filter.ProjectDescription))
                {
                    // Description search on Description or DescriptionAlt.
                    query += $@" and
                      (IsNull(pb.Description, '') like '%' + @ProjectDescription + '%' or
                            IsNull(pb.DescriptionAlt, '') like '%' + @ProjectDescription + '%')";
                }

                if (filter.OrganizationLotId != null)
                {
                    // The int is interpolated and appears as digits, like ProjectTypeId below.
                    query += $@" and pb.OrganizationLotId = {organizationLotId}";
                }

                if (filter.ProjectTypeId != null)
                {
                    query += $@" and pb.ProjectTypeId = {projectTypeId}";
                }

                if (filter.StartDateFrom != null)
                {
                    // Dates are sent as strings in "yyyy-MM-dd HH:mm:ss.fff" form and the bounds
                    // are inclusive. Setting both StartDateFrom and StartDateTo gives a closed
                    // range on StartDate.
                    query += $@" and pb.StartDate >= @startDateFrom";
                }
                
                if (filter.StartDateTo != null)
                {
                    query += $@" and pb.StartDate <= @startDateTo";
                }

                if (filter.EndDateFrom != null)
                {
                    // End bounds work the same way on EndDate and can be combined with the start
                    // bounds.
                    query += $@" and pb.EndDate >= @endDateFrom";
                }

                if (filter.EndDateTo != null)
                {
                    query += $@" and pb.EndDate <= @endDateTo";
                }
                
                if (filter.ProjectStatus != null)
                {
                    // Unfinished keeps projects whose EndDate is after the current moment.
                    // Finished, below, keeps those whose EndDate is before it. Any other status
                    // adds no clause.
                    if(filter.ProjectStatus == ProjectStatus.Unfinished)
                    {
                        query += @" and pb.EndDate > @dateTimeNow";
                    }
                }

                if (filter.ProjectStatus != null)
                {
                    if (filter.ProjectStatus == ProjectStatus.Finished)
                    {
                        // dateTimeNow comes from the local clock when the parameter object is
                        // built. A project whose EndDate equals it exactly, or is null, falls into
                        // neither status.
                        query += @" and pb.EndDate < @dateTimeNow";
                    }
                }

                if (!string.IsNullOrEmpty(filter.FirstLetter))
                {
                    // Both case forms of the prefix are tried on Name and NameAlt.
                    query += @" and (IsNull(pb.Name, '') like @FirstLetterLower + '%' or IsNull(pb.NameAlt, '') like @FirstLetterLower + '%' or
                                   IsNull(pb.Name, '') like @FirstLetterUpper + '%' or IsNull(pb.NameAlt, '') like @FirstLetterUpper + '%') ";
                }

                if (filter.LotNumber != null)
                {
                    // Requires the project's own lot to carry the requested Number.
                    query += $" and (select count(*) from {nameof(ProjectLot)} pl" +
                      $@"
                           where pl.Number = @LotNumber and pl.Id = pc.LotId) > 0";
                }

                if (hasOnlyTotalCount)
                {
                    // When a filter date is null, the placeholder sent is the default DateTime.
                    // Its clause was not appended in that case, so the value is never compared.
                    var totalCountQuery = $"{ReplaceFirstOccurrence(query, "*", "count(*)")}";
                    var totalCount = connection.QuerySingle<int>(totalCountQuery, new
                    {
                        startDateFrom = filter.StartDateFrom != null ? filter.StartDateFrom.Value.ToString("yyyy-MM-dd HH:mm:ss.fff") : new DateTime().ToString("yyyy-MM-dd HH:mm:ss.fff"),
                        startDateTo = filter.StartDateTo != null ? filter.StartDateTo.Value.ToString("yyyy-MM-dd HH:mm:ss.fff") : new DateTime().ToString("yyyy-MM-dd HH:mm:ss.fff"),
                        endDateFrom = filter.EndDateFrom != null ? filter.EndDateFrom.Value.ToString("yyyy-MM-dd HH:mm:ss.fff") : new DateTime().ToString("yyyy-MM-dd HH:mm:ss.fff"),
                        endDateTo = filter.EndDateTo != null ? filter.EndDateTo.Value.ToString("yyyy-MM-dd HH:mm:ss.fff") : new DateTime().ToString("yyyy-MM-dd HH:mm:ss.fff"),
                        dateTimeNow = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"),
                        FirstLetterLower = string.IsNullOrEmpty(filter.FirstLetter) ? string.Empty : filter.FirstLetter.ToLower(),
                        FirstLetterUpper = string.IsNullOrEmpty(filter.FirstLetter) ? string.Empty : filter.FirstLetter.ToUpper(),
                        LotNumber = filter.LotNumber != null ? filter.LotNumber : null,
                        ProjectDescription = filter.ProjectDescription,
                        ProjectKeywords = filter.ProjectKeywords,
                        ProjectName = filter.ProjectName
                    });

                    return (null, totalCount);
                }

                // Ordered by the project Name, then paged.
                query = AppendPaging(query, filter.Offset, filter.Limit, "pb.Name");

                // The Type[] overload is needed because fourteen objects exceed Dapper's generic
                // multi-map overloads, which stop at seven types. objects follows the join order,
                // and splitOn "Id" starts a new object at each Id column.
                var projectCommits = connection.Query<ProjectCommit>
                     (query, new Type[] { typeof(ProjectCommit), typeof(ProjectBasicPart), typeof(ProjectBasic), typeof(OrganizationCommit), typeof(OrganizationBasicPart), typeof(OrganizationBasic), typeof(ProjectFinancingInformationPart), typeof(ProjectFinancingInformation), typeof(CompetitionCommit), typeof(CompetitionBasicPart), typeof(CompetitionBasic), typeof(ProgramCommit), typeof(ProgramBasicPart), typeof(ProgramBasic) }, objects =>
                     {
                         var projectCommit = objects[0] as ProjectCommit;
                         var projectBasicPart = objects[1] as ProjectBasicPart;
                         var projectBasic = objects[2] as ProjectBasic;
                         var organizationCommit = objects[3] as OrganizationCommit;
                         var organizationBasicPart = objects[4] as OrganizationBasicPart;
                         var organizationBasic = objects[5] as OrganizationBasic;
                         var projectFinancingInformationPart = objects[6] as ProjectFinancingInformationPart;
                         var projectFinancingInformation = objects[7] as ProjectFinancingInformation;
                         var competitionCommitPrimaryFinancing = objects[8] as CompetitionCommit;
                         var competitionBasicPart = objects[9] as CompetitionBasicPart;
                         var competitionBasic = objects[10] as CompetitionBasic;
                         var programCommitPrimaryFinancing = objects[11] as ProgramCommit;
                         var programBasicPart = objects[12] as ProgramBasicPart;
                         var programBasic = objects[13] as ProgramBasic;
                         // Organization, financing, competition and program objects come from left
                         // joins and arrive as null when no joined row exists. Each one is linked
                         // only when present, and the others stay null in the graph.
                         if (organizationCommit != null)
                         {
                             if (organizationBasicPart != null)
                             {
                                 organizationBasicPart.Entity = organizationBasic;
                             }

                             organizationCommit.OrganizationBasicPart = organizationBasicPart;
                         }

                         if (projectFinancingInformationPart != null)
                         {
                             if (competitionCommitPrimaryFinancing != null)
                             {
                                 if (competitionBasicPart != null)
                                 {
                                     competitionBasicPart.Entity = competitionBasic;
                                 }

                                 competitionCommitPrimaryFinancing.CompetitionBasicPart = competitionBasicPart;
                                 // A competition commit can only be present when the financing
                                 // entity exists, because it was joined on that entity's
                                 // CompetitionLotPrimaryFinancingId, so
                                 // projectFinancingInformation is non-null here.
                                 projectFinancingInformation.CompetitionCommitPrimaryFinancing = competitionCommitPrimaryFinancing;
                             }

                             if (programCommitPrimaryFinancing != null)
                             {
                                 if (programBasicPart != null)
                                 {
                                     programBasicPart.Entity = programBasic;
                                 }

                                 programCommitPrimaryFinancing.ProgramBasicPart = programBasicPart;
                                 // Same reasoning as for the competition: the program commit was
                                 // joined on the financing entity's ProgramLotPrimaryFinancingId.
                                 projectFinancingInformation.ProgramCommitPrimaryFinancing = programCommitPrimaryFinancing;
                             }

                             projectFinancingInformationPart.Entity = projectFinancingInformation;
                         }

                         // Assigned even when null, so a project without a matching organization
                         // commit exposes null. The basic part and entity are dereferenced without
                         // checks, so every project commit is expected to have them.
                         projectBasic.OrganizationCommit = organizationCommit;
                         projectBasicPart.Entity = projectBasic;
                         projectCommit.ProjectBasicPart = projectBasicPart;
                         projectCommit.ProjectFinancingInformationPart = projectFinancingInformationPart;
                         return projectCommit;
                     },
                     new
                     {
                         startDateFrom = filter.StartDateFrom != null ? filter.StartDateFrom.Value.ToString("yyyy-MM-dd HH:mm:ss.fff") : new DateTime().ToString("yyyy-MM-dd HH:mm:ss.fff"),
                         startDateTo = filter.StartDateTo != null ? filter.StartDateTo.Value.ToString("yyyy-MM-dd HH:mm:ss.fff") : new DateTime().ToString("yyyy-MM-dd HH:mm:ss.fff"),
                         endDateFrom = filter.EndDateFrom != null ? filter.EndDateFrom.Value.ToString("yyyy-MM-dd HH:mm:ss.fff") : new DateTime().ToString("yyyy-MM-dd HH:mm:ss.fff"),
                         endDateTo = filter.EndDateTo != null ? filter.EndDateTo.Value.ToString("yyyy-MM-dd HH:mm:ss.fff") : new DateTime().ToString("yyyy-MM-dd HH:mm:ss.fff"),
                         dateTimeNow = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"),
                         FirstLetterLower = string.IsNullOrEmpty(filter.FirstLetter) ? string.Empty : filter.FirstLetter.ToLower(),
                         FirstLetterUpper = string.IsNullOrEmpty(filter.FirstLetter) ? string.Empty : filter.FirstLetter.ToUpper(),
                         LotNumber = filter.LotNumber != null ? filter.LotNumber : null,
                         ProjectDescription = filter.ProjectDescription,
                         ProjectKeywords = filter.ProjectKeywords,
                         ProjectName = filter.ProjectName
                     }, splitOn: "Id");

                // The count side of the pair stays null for a page result.
                return (projectCommits, null);
            }
        }

        /// <summary>
        /// Searches programs with their financing organization and purpose part. Start and end
        /// filters act on the purpose entity: StartDateFrom and StartDateTo bound DurationDateFrom,
        /// and EndDateFrom and EndDateTo bound DurationDateTo.
        /// </summary>
        public (IEnumerable<ProgramCommit> results, int? totalCount) GetPrograms(ProgramFilterDto filter, bool hasOnlyTotalCount = false)
        {
            using (var connection = new SqlConnection(ConfigurationProvider.Configuration.MainDbConnectionString))
            {
                // The financing organization commit is filtered by State inside its ON clause, so
                // programs without one still appear.
                var query = $@"select * from {nameof(ProgramCommit)} pc
                left join {nameof(ProgramBasicPart)} pbp on pc.Id = pbp.Id
                left join {nameof(ProgramBasic)} pb on pbp.EntityId = pb.Id
                left join {nameof(FinancingOrganizationCommit)} foc on pb.FinancingOrganizationLotId = foc.LotId and
                            (foc.State = 3 or
                             foc.State = 4)
                left join {nameof(FinancingOrganizationBasicPart)} fobp on foc.Id = fobp.Id
                left join {nameof(FinancingOrganizationBasic)} fob on fobp.EntityId = fob.Id
                left join {nameof(ProgramPurposePart)} ppp on pc.Id = ppp.Id
                left join {nameof(ProgramPurpose)} pp on ppp.EntityId = pp.Id
                where (pc.State = 3 or
                      pc.State = 4)";

                if (!string.IsNullOrEmpty(filter.ProgramName))
                {
                    // Either the main or the Alt name may contain the text.
                    query += $@" and
                      (IsNull(pb.Name, '') like '%' + @ProgramName + '%' or
                            IsNull(pb.NameAlt, '') like '%' + @ProgramName + '%')";
                }

                if (filter.StartDateFrom != null)
                {
                    // A program without a purpose part has null pp columns and fails any of these
                    // date filters.
                    query += $@" and pp.DurationDateFrom >= @startDateFrom";
                }

                if (filter.StartDateTo != null)
                {
                    query += $@" and pp.DurationDateFrom <= @startDateTo";
                }

                if (filter.EndDateFrom != null)
                {
                    query += $@" and pp.DurationDateTo >= @endDateFrom";
                }

                if (filter.EndDateTo != null)
                {
                    query += $@" and pp.DurationDateTo <= @endDateTo";
                }
                
                if (!string.IsNullOrEmpty(filter.FirstLetter))
                {
                    // Both case forms of the prefix are tried on both name columns.
                    query += @" and (IsNull(pb.Name, '') like @FirstLetterLower + '%' or IsNull(pb.NameAlt, '') like @FirstLetterLower + '%' or
                                   IsNull(pb.Name, '') like @FirstLetterUpper + '%' or IsNull(pb.NameAlt, '') like @FirstLetterUpper + '%') ";
                }

                if (filter.LotNumber != null)
                {
                    // Requires the program's own lot to carry the requested Number.
                    query += $" and (select count(*) from {nameof(ProgramLot)} pl" +
                      $@"
                           where pl.Number = @LotNumber and pl.Id = pc.LotId) > 0";
                }

                if (hasOnlyTotalCount)
                {
                    var totalCountQuery = $"{ReplaceFirstOccurrence(query, "*", "count(*)")}";
                    // Same date string format as the page parameters, so count and page compare
                    // the same values.
                    var totalCount = connection.QuerySingle<int>(totalCountQuery, new
                    {
                        startDateFrom = filter.StartDateFrom != null ? filter.StartDateFrom.Value.ToString("yyyy-MM-dd HH:mm:ss.fff") : new DateTime().ToString("yyyy-MM-dd HH:mm:ss.fff"),
                        startDateTo = filter.StartDateTo != null ? filter.StartDateTo.Value.ToString("yyyy-MM-dd HH:mm:ss.fff") : new DateTime().ToString("yyyy-MM-dd HH:mm:ss.fff"),
                        endDateFrom = filter.EndDateFrom != null ? filter.EndDateFrom.Value.ToString("yyyy-MM-dd HH:mm:ss.fff") : new DateTime().ToString("yyyy-MM-dd HH:mm:ss.fff"),
                        endDateTo = filter.EndDateTo != null ? filter.EndDateTo.Value.ToString("yyyy-MM-dd HH:mm:ss.fff") : new DateTime().ToString("yyyy-MM-dd HH:mm:ss.fff"),
                        FirstLetterLower = string.IsNullOrEmpty(filter.FirstLetter) ? string.Empty : filter.FirstLetter.ToLower(),
                        FirstLetterUpper = string.IsNullOrEmpty(filter.FirstLetter) ? string.Empty : filter.FirstLetter.ToUpper(),
                        LotNumber = filter.LotNumber != null ? filter.LotNumber : null,
                        ProgramName = filter.ProgramName
                    });

                    return (null, totalCount);
                }

                // Ordered by program Name, then paged.
                query = AppendPaging(query, filter.Offset, filter.Limit, "pb.Name");

                // Eight objects per row through the Type[] overload, split at each Id column in
                // join order.
                var programCommits = connection.Query<ProgramCommit>
                     (query, new Type[] { typeof(ProgramCommit), typeof(ProgramBasicPart), typeof(ProgramBasic), typeof(FinancingOrganizationCommit), typeof(FinancingOrganizationBasicPart), typeof(FinancingOrganizationBasic), typeof(ProgramPurposePart), typeof(ProgramPurpose) }, objects =>
                     {
                         var programCommit = objects[0] as ProgramCommit;
                         var programBasicPart = objects[1] as ProgramBasicPart;
                         var programBasic = objects[2] as ProgramBasic;
                         var financingOrganizationCommit = objects[3] as FinancingOrganizationCommit;
                         var financingOrganizationBasicPart = objects[4] as FinancingOrganizationBasicPart;
                         var financingOrganizationBasic = objects[5] as FinancingOrganizationBasic;
                         var programPurposePart = objects[6] as ProgramPurposePart;
                         var programPurpose = objects[7] as ProgramPurpose;
                         // Only the financing organization commit is checked for null; its basic
                         // part is expected whenever the commit exists.
                         if (financingOrganizationCommit != null)
                         {
                             financingOrganizationBasicPart.Entity = financingOrganizationBasic;
                             financingOrganizationCommit.FinancingOrganizationBasicPart = financingOrganizationBasicPart;
                         }

                         // The purpose part may be missing for a program and is then left null on
                         // the commit.
                         if (programPurposePart != null)
                         {
                             programPurposePart.Entity = programPurpose;
                         }

                         // Assigned even when null, so programs without a matching financing
                         // organization commit expose null here.
                         programBasic.FinancingOrganizationCommit = financingOrganizationCommit;
                         programBasicPart.Entity = programBasic;
                         programCommit.ProgramBasicPart = programBasicPart;
                         programCommit.ProgramPurposePart = programPurposePart;
                         return programCommit;
                     },
                     new
                     {
                         startDateFrom = filter.StartDateFrom != null ? filter.StartDateFrom.Value.ToString("yyyy-MM-dd HH:mm:ss.fff") : new DateTime().ToString("yyyy-MM-dd HH:mm:ss.fff"),
                         startDateTo = filter.StartDateTo != null ? filter.StartDateTo.Value.ToString("yyyy-MM-dd HH:mm:ss.fff") : new DateTime().ToString("yyyy-MM-dd HH:mm:ss.fff"),
                         endDateFrom = filter.EndDateFrom != null ? filter.EndDateFrom.Value.ToString("yyyy-MM-dd HH:mm:ss.fff") : new DateTime().ToString("yyyy-MM-dd HH:mm:ss.fff"),
                         endDateTo = filter.EndDateTo != null ? filter.EndDateTo.Value.ToString("yyyy-MM-dd HH:mm:ss.fff") : new DateTime().ToString("yyyy-MM-dd HH:mm:ss.fff"),
                         FirstLetterLower = string.IsNullOrEmpty(filter.FirstLetter) ? string.Empty : filter.FirstLetter.ToLower(),
                         FirstLetterUpper = string.IsNullOrEmpty(filter.FirstLetter) ? string.Empty : filter.FirstLetter.ToUpper(),
                         LotNumber = filter.LotNumber != null ? filter.LotNumber : null,
                         ProgramName = filter.ProgramName
                     }, splitOn: "Id");

                return (programCommits, null);
            }
        }

        /// <summary>
        /// Searches competitions with their financing organization and status part. The status type
        /// and all date filters read the joined CompetitionStatus, so a competition without a
        /// status row fails any of them.
        /// </summary>
        public (IEnumerable<CompetitionCommit> results, int? totalCount) GetCompetitions(CompetitionFilterDto filter, bool hasOnlyTotalCount = false)
        {
            using (var connection = new SqlConnection(ConfigurationProvider.Configuration.MainDbConnectionString))
            {
                // The enum is cast to its int value and interpolated below only when
                // CompetitionStatusType has a value, so the 0 default is never written.
                var competitionStatusType = filter.CompetitionStatusType.HasValue ? (int)filter.CompetitionStatusType : 0;
                var query = $@"select * from {nameof(CompetitionCommit)} cc
                left join {nameof(CompetitionBasicPart)} cbp on cc.Id = cbp.Id
                left join {nameof(CompetitionBasic)} cb on cbp.EntityId = cb.Id
                left join {nameof(FinancingOrganizationCommit)} foc on cb.FinancingOrganizationLotId = foc.LotId and
                            (foc.State = 3 or
                             foc.State = 4)
                left join {nameof(FinancingOrganizationBasicPart)} fobp on foc.Id = fobp.Id
                left join {nameof(FinancingOrganizationBasic)} fob on fobp.EntityId = fob.Id
                left join {nameof(CompetitionStatusPart)} csp on cc.Id = csp.Id
                left join {nameof(CompetitionStatus)} cs on csp.EntityId = cs.Id
                where (cc.State = 3 or
                      cc.State = 4)";

                if (!string.IsNullOrEmpty(filter.CompetitionName))
                {
                    // Either the main or the Alt name may contain the text.
                    query += $@" and
                      (IsNull(cb.Name, '') like '%' + @CompetitionName + '%' or
                            IsNull(cb.NameAlt, '') like '%' + @CompetitionName + '%')";
                }

                if (filter.CompetitionStatusType.HasValue)
                {
                    query += $@" and cs.CompetitionStatusType = {competitionStatusType}";
                }

                if (filter.StartDateFrom != null)
                {
                    // Inclusive date bounds on the status entity's StartDate and, further down,
                    // EndDate, sent as formatted strings.
                    query += $@" and cs.StartDate >= @startDateFrom";
                }

                if (filter.StartDateTo != null)
                {
                    query += $@" and cs.StartDate <= @startDateTo";
                }

                if (filter.EndDateFrom != null)
                {
                    query += $@" and cs.EndDate >= @endDateFrom";
                }

                if (filter.EndDateTo != null)
                {
                    query += $@" and cs.EndDate <= @endDateTo";
                }
                
                if (!string.IsNullOrEmpty(filter.FirstLetter))
                {
                    // Both case forms of the prefix are tried on both name columns.
                    query += @" and (IsNull(cb.Name, '') like @FirstLetterLower + '%' or IsNull(cb.NameAlt, '') like @FirstLetterLower + '%' or
                                   IsNull(cb.Name, '') like @FirstLetterUpper + '%' or IsNull(cb.NameAlt, '') like @FirstLetterUpper + '%') ";
                }

                if (filter.LotNumber != null)
                {
                    // Requires the competition's own lot to carry the requested Number.
                    query += $" and (select count(*) from {nameof(CompetitionLot)} cl" +
                      $@"
                           where cl.Number = @LotNumber and cl.Id = cc.LotId) > 0";
                }

                if (hasOnlyTotalCount)
                {
                    var totalCountQuery = $"{ReplaceFirstOccurrence(query, "*", "count(*)")}";
                    // Count parameters mirror the page parameters below.
                    var totalCount = connection.QuerySingle<int>(totalCountQuery, new
                    {
                        startDateFrom = filter.StartDateFrom != null ? filter.StartDateFrom.Value.ToString("yyyy-MM-dd HH:mm:ss.fff") : new DateTime().ToString("yyyy-MM-dd HH:mm:ss.fff"),
                        startDateTo = filter.StartDateTo != null ? filter.StartDateTo.Value.ToString("yyyy-MM-dd HH:mm:ss.fff") : new DateTime().ToString("yyyy-MM-dd HH:mm:ss.fff"),
                        endDateFrom = filter.EndDateFrom != null ? filter.EndDateFrom.Value.ToString("yyyy-MM-dd HH:mm:ss.fff") : new DateTime().ToString("yyyy-MM-dd HH:mm:ss.fff"),
                        endDateTo = filter.EndDateTo != null ? filter.EndDateTo.Value.ToString("yyyy-MM-dd HH:mm:ss.fff") : new DateTime().ToString("yyyy-MM-dd HH:mm:ss.fff"),
                        FirstLetterLower = string.IsNullOrEmpty(filter.FirstLetter) ? string.Empty : filter.FirstLetter.ToLower(),
                        FirstLetterUpper = string.IsNullOrEmpty(filter.FirstLetter) ? string.Empty : filter.FirstLetter.ToUpper(),
                        LotNumber = filter.LotNumber != null ? filter.LotNumber : null,
                        CompetitionName = filter.CompetitionName
                    });

                    return (null, totalCount);
                }

                // Ordered by competition Name, then paged.
                query = AppendPaging(query, filter.Offset, filter.Limit, "cb.Name");

                // Eight objects per row in join order: competition, financing organization, then
                // status part and status.
                var competitionCommits = connection.Query<CompetitionCommit>
                     (query, new Type[] { typeof(CompetitionCommit), typeof(CompetitionBasicPart), typeof(CompetitionBasic), typeof(FinancingOrganizationCommit), typeof(FinancingOrganizationBasicPart), typeof(FinancingOrganizationBasic), typeof(CompetitionStatusPart), typeof(CompetitionStatus) }, objects =>
                     {
                         var competitionCommit = objects[0] as CompetitionCommit;
                         var competitionBasicPart = objects[1] as CompetitionBasicPart;
                         var competitionBasic = objects[2] as CompetitionBasic;
                         var financingOrganizationCommit = objects[3] as FinancingOrganizationCommit;
                         var financingOrganizationBasicPart = objects[4] as FinancingOrganizationBasicPart;
                         var financingOrganizationBasic = objects[5] as FinancingOrganizationBasic;
                         var competitionStatusPart = objects[6] as CompetitionStatusPart;
                         var competitionStatus = objects[7] as CompetitionStatus;
                         // As in GetPrograms, only the commit is checked; its basic part is
                         // expected to exist whenever the commit does.
                         if (financingOrganizationCommit != null)
                         {
                             financingOrganizationBasicPart.Entity = financingOrganizationBasic;
                             financingOrganizationCommit.FinancingOrganizationBasicPart = financingOrganizationBasicPart;
                         }

                         competitionBasic.FinancingOrganizationCommit = financingOrganizationCommit;
                         competitionBasicPart.Entity = competitionBasic;
                         competitionCommit.CompetitionBasicPart = competitionBasicPart;
                         // Status part and status may be missing, and a null part is left on the
                         // commit.
                         if (competitionStatusPart != null)
                         {
                             competitionStatusPart.Entity = competitionStatus;
                         }

                         competitionCommit.CompetitionStatusPart = competitionStatusPart;
                         return competitionCommit;
                     },
                     new
                     {
                         startDateFrom = filter.StartDateFrom != null ? filter.StartDateFrom.Value.ToString("yyyy-MM-dd HH:mm:ss.fff") : new DateTime().ToString("yyyy-MM-dd HH:mm:ss.fff"),
                         startDateTo = filter.StartDateTo != null ? filter.StartDateTo.Value.ToString("yyyy-MM-dd HH:mm:ss.fff") : new DateTime().ToString("yyyy-MM-dd HH:mm:ss.fff"),
                         endDateFrom = filter.EndDateFrom != null ? filter.EndDateFrom.Value.ToString("yyyy-MM-dd HH:mm:ss.fff") : new DateTime().ToString("yyyy-MM-dd HH:mm:ss.fff"),
                         endDateTo = filter.EndDateTo != null ? filter.EndDateTo.Value.ToString("yyyy-MM-dd HH:mm:ss.fff") : new DateTime().ToString("yyyy-MM-dd HH:mm:ss.fff"),
                         FirstLetterLower = string.IsNullOrEmpty(filter.FirstLetter) ? string.Empty : filter.FirstLetter.ToLower(),
                         FirstLetterUpper = string.IsNullOrEmpty(filter.FirstLetter) ? string.Empty : filter.FirstLetter.ToUpper(),
                         LotNumber = filter.LotNumber != null ? filter.LotNumber : null,
                         CompetitionName = filter.CompetitionName
                     }, splitOn: "Id");

                return (competitionCommits, null);
            }
        }

        /// <summary>
        /// Searches purposes and links each one to the organization commit for its
        /// OrganizationLotId.
        /// </summary>
        public (IEnumerable<PurposeCommit> results, int? totalCount) GetPurposes(PurposeFilterDto filter, bool hasOnlyTotalCount = false)
        {
            using (var connection = new SqlConnection(ConfigurationProvider.Configuration.MainDbConnectionString))
            {
                // The organization commit is limited to State 3 or 4 in the ON clause, so purposes
                // without one still appear with nulls.
                var query = $@"select * from {nameof(PurposeCommit)} pc
                left join {nameof(PurposeBasicPart)} pbp on pc.Id = pbp.Id
                left join {nameof(PurposeBasic)} pb on pbp.EntityId = pb.Id
                left join {nameof(OrganizationCommit)} oc on pb.OrganizationLotId = oc.LotId and
                          (oc.State = 3 or
                           oc.State = 4)
                left join {nameof(OrganizationBasicPart)} obp on oc.Id = obp.Id
                left join {nameof(OrganizationBasic)} ob on obp.EntityId = ob.Id
                where (pc.State = 3 or
                      pc.State = 4)";

                if (!string.IsNullOrEmpty(filter.PurposeName))
                {
                    // Either the main or the Alt name may contain the text.
                    query += $@" and
                      (IsNull(pb.Name, '') like '%' + @PurposeName + '%' or
                            IsNull(pb.NameAlt, '') like '%' + @PurposeName + '%')";
                }

                if (filter.OrganizationLotId != null)
                {
                    // Unlike GetProjects, the organization lot is passed as the @organizationLotId
                    // parameter. The 0 sent when it is unset is never compared, because the clause
                    // is absent then.
                    query += @" and pb.OrganizationLotId = @organizationLotId ";
                }

                if (filter.StartDateFrom != null)
                {
                    // Inclusive bounds on the purpose's DurationDateFrom; the end bounds below act
                    // on DurationDateTo.
                    query += $@" and pb.DurationDateFrom >= @startDateFrom";
                }

                if (filter.StartDateTo != null)
                {
                    query += $@" and pb.DurationDateFrom <= @startDateTo";
                }

                if (filter.EndDateFrom != null)
                {
                    query += $@" and pb.DurationDateTo >= @endDateFrom";
                }

                if (filter.EndDateTo != null)
                {
                    query += $@" and pb.DurationDateTo <= @endDateTo";
                }

                if (!string.IsNullOrEmpty(filter.FirstLetter))
                {
                    // Both case forms of the prefix are tried on both name columns.
                    query += @" and (IsNull(pb.Name, '') like @FirstLetterLower + '%' or IsNull(pb.NameAlt, '') like @FirstLetterLower + '%' or
                                   IsNull(pb.Name, '') like @FirstLetterUpper + '%' or IsNull(pb.NameAlt, '') like @FirstLetterUpper + '%') ";
                }

                if (filter.LotNumber != null)
                {
                    // Requires the purpose's own lot to carry the requested Number.
                    query += $" and (select count(*) from {nameof(PurposeLot)} pl" +
                      $@"
                           where pl.Number = @LotNumber and pl.Id = pc.LotId) > 0";
                }

                if (hasOnlyTotalCount)
                {
                    var totalCountQuery = $"{ReplaceFirstOccurrence(query, "*", "count(*)")}";
                    // Count parameters mirror the page parameters below.
                    var totalCount = connection.QuerySingle<int>(totalCountQuery, new
                    {
                        startDateFrom = filter.StartDateFrom != null ? filter.StartDateFrom.Value.ToString("yyyy-MM-dd HH:mm:ss.fff") : new DateTime().ToString("yyyy-MM-dd HH:mm:ss.fff"),
                        startDateTo = filter.StartDateTo != null ? filter.StartDateTo.Value.ToString("yyyy-MM-dd HH:mm:ss.fff") : new DateTime().ToString("yyyy-MM-dd HH:mm:ss.fff"),
                        endDateFrom = filter.EndDateFrom != null ? filter.EndDateFrom.Value.ToString("yyyy-MM-dd HH:mm:ss.fff") : new DateTime().ToString("yyyy-MM-dd HH:mm:ss.fff"),
                        endDateTo = filter.EndDateTo != null ? filter.EndDateTo.Value.ToString("yyyy-MM-dd HH:mm:ss.fff") : new DateTime().ToString("yyyy-MM-dd HH:mm:ss.fff"),
                        organizationLotId = filter.OrganizationLotId != null ? filter.OrganizationLotId.Value: 0,
                        FirstLetterLower = string.IsNullOrEmpty(filter.FirstLetter) ? string.Empty : filter.FirstLetter.ToLower(),
                        FirstLetterUpper = string.IsNullOrEmpty(filter.FirstLetter) ? string.Empty : filter.FirstLetter.ToUpper(),
                        LotNumber = filter.LotNumber != null ? filter.LotNumber : null,
                        PurposeName = filter.PurposeName
                    });

                    return (null, totalCount);
                }

                // Ordered by purpose Name, then paged.
                query = AppendPaging(query, filter.Offset, filter.Limit, "pb.Name");

                // Six objects fit Dapper's generic overload, so the typed callback is used here
                // instead of an object array.
                var purposeCommits = connection.Query<PurposeCommit, PurposeBasicPart, PurposeBasic, OrganizationCommit, OrganizationBasicPart, OrganizationBasic, PurposeCommit>
                     (query, (purposeCommit, purposeBasicPart, purposeBasic, organizationCommit, organizationBasicPart, organizationBasic) =>
                     {
                         // Organization commit and part come from left joins and are linked only
                         // when present.
                         if (organizationCommit != null)
                         {
                             if (organizationBasicPart != null)
                             {
                                 organizationBasicPart.Entity = organizationBasic;
                             }

                             organizationCommit.OrganizationBasicPart = organizationBasicPart;
                         }

                         // The purpose basic part and entity are dereferenced without checks, so
                         // every purpose commit is expected to have them.
                         purposeBasic.OrganizationCommit = organizationCommit;
                         purposeBasicPart.Entity = purposeBasic;
                         purposeCommit.PurposeBasicPart = purposeBasicPart;
                         return purposeCommit;
                     },
                     new
                     {
                         startDateFrom = filter.StartDateFrom != null ? filter.StartDateFrom.Value.ToString("yyyy-MM-dd HH:mm:ss.fff") : new DateTime().ToString("yyyy-MM-dd HH:mm:ss.fff"),
                         startDateTo = filter.StartDateTo != null ? filter.StartDateTo.Value.ToString("yyyy-MM-dd HH:mm:ss.fff") : new DateTime().ToString("yyyy-MM-dd HH:mm:ss.fff"),
                         endDateFrom = filter.EndDateFrom != null ? filter.EndDateFrom.Value.ToString("yyyy-MM-dd HH:mm:ss.fff") : new DateTime().ToString("yyyy-MM-dd HH:mm:ss.fff"),
                         endDateTo = filter.EndDateTo != null ? filter.EndDateTo.Value.ToString("yyyy-MM-dd HH:mm:ss.fff") : new DateTime().ToString("yyyy-MM-dd HH:mm:ss.fff"),
                         organizationLotId = filter.OrganizationLotId != null ? filter.OrganizationLotId.Value : 0,
                         FirstLetterLower = string.IsNullOrEmpty(filter.FirstLetter) ? string.Empty : filter.FirstLetter.ToLower(),
                         FirstLetterUpper = string.IsNullOrEmpty(filter.FirstLetter) ? string.Empty : filter.FirstLetter.ToUpper(),
                         LotNumber = filter.LotNumber != null ? filter.LotNumber : null,
                         PurposeName = filter.PurposeName
                     }, splitOn: "Id");

                return (purposeCommits, null);
            }
        }

        /// <summary>
        /// Searches results with their author part, organization and project. A second query then
        /// loads the research areas of the returned page only.
        /// </summary>
        public (IEnumerable<ResultCommit> results, int? totalCount) GetResults(ResultFilterDto filter, bool hasOnlyTotalCount = false)
        {
            using (var connection = new SqlConnection(ConfigurationProvider.Configuration.MainDbConnectionString))
            {
                // ResultType, OrganizationLotId and ProjectLotId become ints with 0 defaults. They
                // are interpolated only when the filter holds them, so the 0 never reaches the
                // query.
                var resultType = filter.ResultType.HasValue ? (int)filter.ResultType: 0;
                var organizationLotId = filter.OrganizationLotId ?? 0;
                var projectLotId = filter.ProjectLotId ?? 0;
                // Organization and project commits are filtered by State inside their ON clauses,
                // so results without them still appear with nulls.
                var query = $@"select * from {nameof(ResultCommit)} rc
                left join {nameof(ResultBasicPart)} rbp on rc.Id = rbp.Id
                left join {nameof(ResultBasic)} rb on rbp.EntityId = rb.Id
                left join {nameof(ResultAuthorPart)} rap on rc.Id = rap.Id
                left join {nameof(ResultAuthor)} ra on rap.EntityId = ra.Id
                left join {nameof(OrganizationCommit)} oc on rb.OrganizationLotId = oc.LotId and
                                (oc.State = 3 or
                                 oc.State = 4)
                left join {nameof(OrganizationBasicPart)} obp on oc.Id = obp.Id
                left join {nameof(OrganizationBasic)} ob on obp.EntityId = ob.Id
                left join {nameof(ProjectCommit)} pc on rb.ProjectLotId = pc.LotId and
                                (pc.State = 3 or
                                 pc.State = 4)
                left join {nameof(ProjectBasicPart)} pbp on pc.Id = pbp.Id
                left join {nameof(ProjectBasic)} pb on pbp.EntityId = pb.Id
                where (rc.State = 3 or
                      rc.State = 4)";

                if (!string.IsNullOrEmpty(filter.ResultName))
                {
                    // Either the main or the Alt name may contain the text.
                    query += $@" and
                      (IsNull(rb.Name, '') like '%' + @ResultName + '%' or
                         IsNull(rb.NameAlt, '') like '%' + @ResultName + '%')";
                }

                if (!string.IsNullOrEmpty(filter.Authors))
                {
                    // Matches against the author entity's name lists. A result without an author
                    // part has null columns there and fails a non-empty Authors filter.
                    query += $@" and
                      (IsNull(ra.AuthorsNames, '') like '%' + @Authors + '%' or
                         IsNull(ra.AuthorsNamesAlt, '') like '%' + @Authors + '%')";
                }

                if (!string.IsNullOrEmpty(filter.Description))
                {
                    // Description search on Description or DescriptionAlt of the result entity.
                    query += $@" and
                      (IsNull(rb.Description, '') like '%' + @Description + '%' or
                         IsNull(rb.DescriptionAlt, '') like '%' + @Description + '%')";
                }

                if (filter.ResultType.HasValue)
                {
                    // The enum's int value is written into the text as digits.
                    query += $@" and rb.ResultType = {resultType}";
                }

                if (filter.OrganizationLotId.HasValue)
                {
                    // Both lot ids are compared as interpolated ints against the result entity's
                    // columns.
                    query += $@" and rb.OrganizationLotId = {organizationLotId}";
                }

                if (filter.ProjectLotId.HasValue)
                {
                    query += $@" and rb.ProjectLotId = {projectLotId}";
                }

                if (!string.IsNullOrEmpty(filter.FirstLetter))
                {
                    // Both case forms of the prefix are tried on both name columns.
                    query += @" and (IsNull(rb.Name, '') like @FirstLetterLower + '%' or IsNull(rb.NameAlt, '') like @FirstLetterLower + '%' or
                                   IsNull(rb.Name, '') like @FirstLetterUpper + '%' or IsNull(rb.NameAlt, '') like @FirstLetterUpper + '%') ";
                }

                if (filter.LotNumber != null)
                {
                    // Requires the result's own lot to carry the requested Number.
                    query += $" and (select count(*) from {nameof(ResultLot)} rl" +
                      $@"
                           where rl.Number = @LotNumber and rl.Id = rc.LotId) > 0";
                }

                if (hasOnlyTotalCount)
                {
                    // The first "*" belongs to the leading "select", so the count covers the
                    // unpaged query. The research-area query is never run in count mode.
                    var totalCountQuery = $"{ReplaceFirstOccurrence(query, "*", "count(*)")}";
                    var totalCount = connection.QuerySingle<int>(totalCountQuery, new
                    {
                        FirstLetterLower = string.IsNullOrEmpty(filter.FirstLetter) ? string.Empty : filter.FirstLetter.ToLower(),
                        FirstLetterUpper = string.IsNullOrEmpty(filter.FirstLetter) ? string.Empty : filter.FirstLetter.ToUpper(),
                        LotNumber = filter.LotNumber != null ? filter.LotNumber : null,
                        Description = filter.Description,
                        Authors = filter.Authors,
                        ResultName = filter.ResultName
                    });

                    return (null, totalCount);
                }

                // Ordered by result Name, then paged.
                query = AppendPaging(query, filter.Offset, filter.Limit, "rb.Name");

                // Runs after the page is known. It repeats the commit, part and entity and adds
                // research-area link rows with their areas, giving one row per link, for the
                // page's commit ids only.
                var resultCommitsQuery = $@"select * from {nameof(ResultCommit)} rc
                left join {nameof(ResultBasicPart)} rbp on rc.Id = rbp.Id
                left join {nameof(ResultBasic)} rb on rbp.EntityId = rb.Id
                left join {nameof(ResultResearchArea)} rrap on rc.Id = rrap.ResultBasicId
                left join {nameof(ResearchArea)} resa on rrap.ResearchAreaId = resa.Id
                where rc.Id in @resultCommitIds";

                // Eleven objects per row through the Type[] overload, split at each Id column in
                // join order.
                var resultCommits = connection.Query<ResultCommit>
                     (query, new Type[] { typeof(ResultCommit), typeof(ResultBasicPart), typeof(ResultBasic), typeof(ResultAuthorPart), typeof(ResultAuthor), typeof(OrganizationCommit), typeof(OrganizationBasicPart), typeof(OrganizationBasic), typeof(ProjectCommit), typeof(ProjectBasicPart), typeof(ProjectBasic) }, objects =>
                     {
                         var resultCommit = objects[0] as ResultCommit;
                         var resultBasicPart = objects[1] as ResultBasicPart;
                         var resultBasic = objects[2] as ResultBasic;
                         var resultAuthorPart = objects[3] as ResultAuthorPart;
                         var resultAuthor = objects[4] as ResultAuthor;
                         var organizationCommit = objects[5] as OrganizationCommit;
                         var organizationBasicPart = objects[6] as OrganizationBasicPart;
                         var organizationBasic = objects[7] as OrganizationBasic;
                         var projectCommit = objects[8] as ProjectCommit;
                         var projectBasicPart = objects[9] as ProjectBasicPart;
                         var projectBasic = objects[10] as ProjectBasic;
                         // The organization commit and its part are linked only when the left join
                         // found them.
                         if (organizationCommit != null)
                         {
                             if (organizationBasicPart != null)
                             {
                                 organizationBasicPart.Entity = organizationBasic;
                             }

                             organizationCommit.OrganizationBasicPart = organizationBasicPart;
                         }

                         // resultBasic is dereferenced without a check, so each result commit is
                         // expected to have its basic part and entity.
                         resultBasic.OrganizationCommit = organizationCommit;
                         // An author part may be missing and is then left null on the commit.
                         if (resultAuthorPart != null)
                         {
                             resultAuthorPart.Entity = resultAuthor;
                         }

                         resultCommit.ResultAuthorPart = resultAuthorPart;
                         // The project commit is linked only when present and is stored on the
                         // entity even when null.
                         if (projectCommit != null)
                         {
                             if (projectBasicPart != null)
                             {
                                 projectBasicPart.Entity = projectBasic;
                             }

                             projectCommit.ProjectBasicPart = projectBasicPart;
                         }

                         resultBasic.ProjectCommit = projectCommit;
                         resultBasicPart.Entity = resultBasic;
                         resultCommit.ResultBasicPart = resultBasicPart;
                         return resultCommit;
                     },
                     new
                     {
                         FirstLetterLower = string.IsNullOrEmpty(filter.FirstLetter) ? string.Empty : filter.FirstLetter.ToLower(),
                         FirstLetterUpper = string.IsNullOrEmpty(filter.FirstLetter) ? string.Empty : filter.FirstLetter.ToUpper(),
                         LotNumber = filter.LotNumber != null ? filter.LotNumber : null,
                         Description = filter.Description,
                         Authors = filter.Authors,
                         ResultName = filter.ResultName
                     }, splitOn: "Id");

                // join researchAreas
                var lookup = resultCommits.ToDictionary(e => ((Entity)e).Id, e => e);
                // The return value is ignored. Dapper buffers by default, so the whole result is
                // read and the callback runs for every row during this call. An empty page gives
                // an empty id list, which Dapper expands into a condition that matches nothing.
                connection.Query<ResultCommit>
                    (resultCommitsQuery, new Type[] { typeof(ResultCommit), typeof(ResultBasicPart), typeof(ResultBasic), typeof(ResultResearchArea), typeof(ResearchArea) }, objects =>
                    {
                        var resultCommit = objects[0] as ResultCommit;
                        var resultBasic = objects[2] as ResultBasic;
                        var resultResearchArea = objects[3] as ResultResearchArea;
                        var researchArea = objects[4] as ResearchArea;
                        // A row without a link has a null ResultResearchArea and adds nothing.
                        if (resultResearchArea != null)
                        {
                            resultResearchArea.ResearchArea = researchArea;
                            // Also added to this row's own entity, which is created fresh per row
                            // and discarded. ResultResearchAreas must already be an initialized
                            // collection.
                            resultBasic.ResultResearchAreas.Add(resultResearchArea);
                        }

                        // The lookup cannot miss, because the query only selects ids taken from
                        // these same commits.
                        var result = lookup[((Entity)resultCommit).Id];
                        if (resultResearchArea != null)
                        {
                            // The area is attached to the object from the first query, which is
                            // the one returned to the caller.
                            result.ResultBasicPart.Entity.ResultResearchAreas.Add(resultResearchArea);
                        }

                        return resultCommit;
                    },
                    new { resultCommitIds = resultCommits.Select(e => ((Entity)e).Id) });

                // Returns the page commits from lookup, now carrying their research areas.
                return (lookup.Values, null);
            }
        }

        /// <summary>
        /// Loads every IndicatorReport, newest Id first, then runs a separate query per report for
        /// its indicators with their types. There is no filtering or paging.
        /// </summary>
        public IEnumerable<IndicatorReport> GetIndicators()
        {
            var query = $"SELECT * FROM {nameof(IndicatorReport)} ORDER BY Id DESC";


            using (var connection = new SqlConnection(ConfigurationProvider.Configuration.MainDbConnectionString))
            {
                // ToList finishes reading the reports before the per-report queries start, so only
                // one reader is open on the connection at a time.
                var reports = connection.Query<IndicatorReport>(query).ToList();

                foreach (var indicatorReport in reports)
                {
                    // The report Id is an int and is interpolated as digits.
                    var indicatorsQuery = $@"SELECT * FROM {nameof(Indicator)} i
                                    LEFT JOIN {nameof(IndicatorType)} it ON i.TypeId=it.Id
                                    WHERE IndicatorReportId={indicatorReport.Id}";

                    // The default split on "Id" separates Indicator from IndicatorType. An
                    // indicator whose type row is missing gets a null Type.
                    var indicators = connection.Query<Indicator, IndicatorType, Indicator>(indicatorsQuery, (foundIndicator, type) =>
                    {
                        foundIndicator.Type = type;

                        return foundIndicator;
                    }).ToList();

                    // Replaces the report's Indicators with the freshly read list, which may be
                    // empty.
                    indicatorReport.Indicators = indicators;
                }

                return reports;
            }
        }

        /// <summary>
        /// Searches complexes, then attaches to each returned complex its organization parts with
        /// the organization and financing organization commits behind them. Both lot-id lists must
        /// be non-null because their Count is always read for the parameters.
        /// </summary>
        public (IEnumerable<ComplexCommit> results, int? totalCount) GetComplexes(ComplexFilterDto filter, bool hasOnlyTotalCount = false)
        {
            using (var connection = new SqlConnection(ConfigurationProvider.Configuration.MainDbConnectionString))
            {
                // The base query covers the complex commit, basic part and basic entity only;
                // organizations are joined in a later query.
                var query = $@"select * from {nameof(ComplexCommit)} cc
                left join {nameof(ComplexBasicPart)} cbp on cc.Id = cbp.Id
                left join {nameof(ComplexBasic)} cb on cbp.EntityId = cb.Id
                where (cc.State = 3 or
                      cc.State = 4)";

                if (!string.IsNullOrEmpty(filter.ComplexName))
                {
                    // Either the main or the Alt name may contain the text.
                    query += $@" and
                      (IsNull(cb.Name, '') like '%' + @ComplexName + '%' or
                            IsNull(cb.NameAlt, '') like '%' + @ComplexName + '%')";
                }

                if (!string.IsNullOrEmpty(filter.ComplexKeywords))
                {
                    // Keyword search on KeyWords or KeyWordsAlt of the complex entity.
                    query += $@" and
                      (IsNull(cb.KeyWords, '') like '%' + @ComplexKeywords + '%' or
                            IsNull(cb.KeyWordsAlt, '') like '%' + @ComplexKeywords + '%')";
                }

                if (filter.OrganizationLotIds.Count != 0)
                {
                    // Counts the listed organization lots that have a commit in State 3 or 4 and
                    // appear among this complex's ComplexOrganization entries, and requires the
                    // count to equal the list length. For example, lots [5, 7] give
                    // @organizationLotCnt 2. A complex linked to both passes, while one linked
                    // only to 5 counts 1 and is dropped.
                    query += $@" and (select count(*) from {nameof(OrganizationCommit)} oc
                                   where (oc.State = 3 or
                                        oc.State = 4) and
                                        oc.LotId in @organizationLotIds and
                                        oc.LotId in (
                                            select co.OrganizationLotId from {nameof(ComplexOrganizationPart)} cop
                                            left join {nameof(ComplexOrganization)} co on cop.EntityId = co.Id
                                            where cop.CommitId = cc.Id)) = @organizationLotCnt";
                }

                if (filter.FinancingOrganizationLotIds.Count != 0)
                {
                    // Same all-must-match counting for financing organization lots, using the
                    // complex organization entries' FinancingOrganizationLotId.
                    query += $@" and (select count(*) from {nameof(FinancingOrganizationCommit)} foc
                            where (foc.State = 3 or
                                  foc.State = 4) and
                                  foc.LotId in @financingOrganizationLotIds and
                                  foc.LotId in (
                                     select co.FinancingOrganizationLotId from {nameof(ComplexOrganizationPart)} cop
                                     left join {nameof (ComplexOrganization)} co on cop.EntityId = co.Id
                                     where cop.CommitId = cc.Id)) = @financingOrganizationLotCnt";
                }

                if (!string.IsNullOrEmpty(filter.FirstLetter))
                {
                    // Both case forms of the prefix are tried on both name columns.
                    query += @" and (IsNull(cb.Name, '') like @FirstLetterLower + '%' or IsNull(cb.NameAlt, '') like @FirstLetterLower + '%' or
                                   IsNull(cb.Name, '') like @FirstLetterUpper + '%' or IsNull(cb.NameAlt, '') like @FirstLetterUpper + '%') ";
                }

                if (filter.LotNumber != null)
                {
                    // Requires the complex's own lot to carry the requested Number.
                    query += $" and (select count(*) from {nameof(ComplexLot)} cl" +
                      $@"
                           where cl.Number = @LotNumber and cl.Id = cc.LotId) > 0";
                }

                if (hasOnlyTotalCount)
                {
                    var totalCountQuery = $"{ReplaceFirstOccurrence(query, "*", "count(*)")}";
                    // Count parameters mirror the page parameters below, including both list
                    // counts.
                    var totalCount = connection.QuerySingle<int>(totalCountQuery, new
                    {
                        organizationLotIds = filter.OrganizationLotIds,
                        organizationLotCnt = filter.OrganizationLotIds.Count,
                        financingOrganizationLotIds = filter.FinancingOrganizationLotIds,
                        financingOrganizationLotCnt = filter.FinancingOrganizationLotIds.Count,
                        FirstLetterLower = string.IsNullOrEmpty(filter.FirstLetter) ? string.Empty : filter.FirstLetter.ToLower(),
                        FirstLetterUpper = string.IsNullOrEmpty(filter.FirstLetter) ? string.Empty : filter.FirstLetter.ToUpper(),
                        LotNumber = filter.LotNumber != null ? filter.LotNumber : null,
                        ComplexName = filter.ComplexName,
                        ComplexKeywords = filter.ComplexKeywords
                    });

                    return (null, totalCount);
                }

                // Ordered by complex Name, then paged.
                query = AppendPaging(query, filter.Offset, filter.Limit, "cb.Name");

                // Only commit, basic part and basic entity are mapped, and the part is
                // dereferenced without a check.
                var relationCommits = connection.Query<ComplexCommit>
                     (query, new Type[] { typeof(ComplexCommit), typeof(ComplexBasicPart), typeof(ComplexBasic) }, objects =>
                     {
                         ComplexCommit complexCommit = objects[0] as ComplexCommit;
                         var complexBasicPart = objects[1] as ComplexBasicPart;
                         var complexBasic = objects[2] as ComplexBasic;

                         complexBasicPart.Entity = complexBasic;
                         complexCommit.ComplexBasicPart = complexBasicPart;

                         return complexCommit;
                     },
                     new
                     {
                         organizationLotIds = filter.OrganizationLotIds,
                         organizationLotCnt = filter.OrganizationLotIds.Count,
                         financingOrganizationLotIds = filter.FinancingOrganizationLotIds,
                         financingOrganizationLotCnt = filter.FinancingOrganizationLotIds.Count,
                         FirstLetterLower = string.IsNullOrEmpty(filter.FirstLetter) ? string.Empty : filter.FirstLetter.ToLower(),
                         FirstLetterUpper = string.IsNullOrEmpty(filter.FirstLetter) ? string.Empty : filter.FirstLetter.ToUpper(),
                         LotNumber = filter.LotNumber != null ? filter.LotNumber : null,
                         ComplexName = filter.ComplexName,
                         ComplexKeywords = filter.ComplexKeywords
                     }, splitOn: "Id");

                // join complex organization parts
                var organizationsQuery = $@"select * from {nameof(ComplexCommit)} cc
                        left join {nameof(ComplexOrganizationPart)} corgp on cc.Id = corgp.CommitId
                        left join {nameof(ComplexOrganization)} corg on corgp.EntityId = corg.Id
                        left join {nameof(OrganizationCommit)} oc on corg.OrganizationLotId = oc.LotId and
                                (oc.State = 3 or
                                oc.State = 4)
                        left join {nameof(OrganizationBasicPart)} obp on oc.Id = obp.Id
                        left join {nameof(OrganizationBasic)} ob on obp.EntityId = ob.Id
                        left join {nameof(FinancingOrganizationCommit)} foc on corg.FinancingOrganizationLotId = foc.LotId and
                                (foc.State = 3 or
                                foc.State = 4)
                        left join {nameof(FinancingOrganizationBasicPart)} fobp on foc.Id = fobp.Id
                        left join {nameof(FinancingOrganizationBasic)} fob on fobp.EntityId = fob.Id
                        where cc.Id in @complexCommitIds";
                // lookup holds the page's complexes by Id. The two lists per complex record which
                // organization and financing organization commit ids are already attached, so a
                // commit reached through several rows is attached once.
                var lookup = relationCommits.ToDictionary(e => ((Entity)e).Id, e => e);
                var lookupOrganizations = relationCommits.ToDictionary(e => ((Entity)e).Id, e => new List<int>());
                var lookupFinancingOrganizations = relationCommits.ToDictionary(e => ((Entity)e).Id, e => new List<int>());
                // One row per organization part of each page complex, with left-joined
                // organization and financing organization commits in State 3 or 4. The return
                // value is ignored; the buffered call runs the callback on every row.
                connection.Query<ComplexCommit>
                    (organizationsQuery, new Type[] { typeof(ComplexCommit), typeof(ComplexOrganizationPart), typeof(ComplexOrganization), typeof(OrganizationCommit), typeof(OrganizationBasicPart), typeof(OrganizationBasic), typeof(FinancingOrganizationCommit), typeof(FinancingOrganizationBasicPart), typeof(FinancingOrganizationBasic) }, objects =>
                    {
                        ComplexCommit complexCommit = objects[0] as ComplexCommit;
                        ComplexOrganizationPart complexOrganizationPart = objects[1] as ComplexOrganizationPart;
                        ComplexOrganization complexOrganization = objects[2] as ComplexOrganization;
                        var organizationCommit = objects[3] as OrganizationCommit;
                        var organizationPart = objects[4] as OrganizationBasicPart;
                        var organizationBasic = objects[5] as OrganizationBasic;
                        var financingOrganizationCommit = objects[6] as FinancingOrganizationCommit;
                        var financingOrganizationPart = objects[7] as FinancingOrganizationBasicPart;
                        var financingOrganizationBasic = objects[8] as FinancingOrganizationBasic;

                        // The part objects are expected to exist whenever their commit does, since
                        // they are dereferenced without a check.
                        if (organizationCommit != null)
                        {
                            organizationPart.Entity = organizationBasic;
                            organizationCommit.OrganizationBasicPart = organizationPart;
                            complexOrganization.OrganizationCommit = organizationCommit;
                        }

                        if (financingOrganizationCommit != null)
                        {
                            financingOrganizationPart.Entity = financingOrganizationBasic;
                            financingOrganizationCommit.FinancingOrganizationBasicPart = financingOrganizationPart;
                            complexOrganization.FinancingOrganizationCommit = financingOrganizationCommit;
                        }

                        // changedFin is set when a new organization commit is recorded and changed
                        // when a new financing organization commit is; either one lets the part be
                        // attached.
                        var changed = false;
                        var changedFin = false;
                        // A complex with no parts yields one row with a null part and entity. That
                        // row skips this block and adds nothing.
                        if (complexOrganizationPart != null)
                        {
                            if (organizationCommit != null && !lookupOrganizations[((Entity)complexCommit).Id].Contains(((Entity)organizationCommit).Id))
                            {
                                complexOrganization.OrganizationCommit = organizationCommit;
                                lookupOrganizations[((Entity)complexCommit).Id].Add(((Entity)organizationCommit).Id);
                                changedFin = true;
                            }

                            if (financingOrganizationCommit != null && !lookupFinancingOrganizations[((Entity)complexCommit).Id].Contains(((Entity)financingOrganizationCommit).Id))
                            {
                                complexOrganization.FinancingOrganizationCommit = financingOrganizationCommit;
                                lookupFinancingOrganizations[((Entity)complexCommit).Id].Add(((Entity)financingOrganizationCommit).Id);
                                changed = true;
                            }
                        }

                        // A part is attached when it brought a commit not yet seen for this
                        // complex, or when its organization type is OutOfRND even with no commit.
                        // OrganizationTypeEnum is read through .Value, so it must be set on parts
                        // that bring no new commit.
                        if (changedFin || changed || (complexOrganization != null && complexOrganization.OrganizationTypeEnum.Value == OrganizationTypeEnum.OutOfRND))
                        {
                            complexOrganizationPart.Entity = complexOrganization;
                            // The part goes onto the complex held in lookup, not onto this row's
                            // own complexCommit, which is discarded.
                            lookup[((Entity)complexCommit).Id].ComplexOrganizationParts.Add(complexOrganizationPart);
                        }

                        return complexCommit;
                    },
                    new { complexCommitIds = relationCommits.Select(e => ((Entity)e).Id) });

                // Returns the page complexes from lookup with their organization parts attached.
                return (lookup.Values, null);
            }
        }

        /// <summary>
        /// Добавя към съществуващото условие следните поставки:
        /// ORDER BY <orderByProperty>
        /// OFFSET <offset> ROWS
        /// FETCH NEXT <limit> ROWS ONLY
        /// </summary>
        private string AppendPaging(string query, int offset, int limit, string orderByProperty)
        {
            // SQL Server accepts OFFSET and FETCH only after an ORDER BY, so the sort column is
            // always added. For example, offset 20 and limit 10 return the 21st to 30th rows in
            // that order. A limit below 1 or a negative offset makes the server reject the
            // statement. orderByProperty is inserted verbatim and must be a valid column
            // expression for the query.
            query += $@" ORDER BY {orderByProperty}
                            OFFSET {offset} ROWS
                            FETCH NEXT {limit} ROWS ONLY";

            // The caller's string is not modified; the extended text is returned for reassignment.
            return query;
        }

        public static string ReplaceFirstOccurrence(string source, string find, string replace)
        {
            // IndexOf returns -1 when find is absent, and Remove then throws
            // ArgumentOutOfRangeException, so source must contain find. An empty find gives 0, so
            // replace is simply prepended.
            int place = source.IndexOf(find);
            // For example, source "select * from X" with find "*" and replace "count(*)" becomes
            // "select count(*) from X". Only the first occurrence changes.
            string result = source.Remove(place, find.Length).Insert(place, replace);
            return result;
        }
    }
}
