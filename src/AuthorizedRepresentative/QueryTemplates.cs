/*
 * Builds SQL text for lot users and lots, splicing lotName as a table-name prefix, so a lotName of
 * X targets XLotUser, XCommit, XLot, XBasicPart and XBasic.
 */
namespace LanriZa.AuthorizedRepresentative
{
    public static class QueryTemplates
    {
        /// <summary>
        /// The max(Id) grouping picks each lot's newest commit. The left join keeps LotUser rows
        /// whose lot has no such commit, and those rows get null lot columns. uicSelector is
        /// spliced as-is as a column expression over aliases l, c, p and b.
        /// </summary>
        public static string USER_LOTS(string lotName, string uicSelector, int userId) =>
            $@"
select
	lu.Id,
	{lotName}.LotId,
	{lotName}.CommitId,
	lu.UserId,
	{lotName}.Name + ' ' + IsNull({lotName}.Uic, '') as Name
from {lotName}LotUser lu
left join (select
	l.Id as LotId,
	c.Id as CommitId,
	b.Name as Name, 
	{uicSelector} as Uic
from(select max(t.Id) as Id from {lotName}Commit t group by t.LotId) tt
inner join {lotName}Commit c on tt.Id = c.Id
inner join {lotName}Lot l on c.LotId = l.Id
inner join {lotName}BasicPart p on c.Id = p.Id
inner join {lotName}Basic b on p.EntityId = b.Id) {lotName}
on {lotName}.LotId = lu.LotId
where lu.UserId = {userId}";

        public static string LOT_USERS(string lotName) => @"select UserId from " + lotName + @"LotUser where lotId=@LotId";

        /// <summary>
        /// Single quotes in the filter are doubled to keep it inside the like literal, and a null
        /// filter yields '%%'. Commits with State 6 are excluded. Offset 20 with limit 10 returns
        /// rows 21 to 30.
        /// </summary>
        public static string NOMENCLATURE_SELECT_LOT(string lotName, string textFilter, int limit, int offset, string organizationConditionQuery) =>
            $@"
select
	l.Id as LotId,
	c.Id as CommitId,
	b.Name as Name
from(select max(t.Id) as Id from {lotName}Commit t group by t.LotId) tt
inner join {lotName}Commit c on tt.Id = c.Id
inner join {lotName}Lot l on c.LotId = l.Id
inner join {lotName}BasicPart p on c.Id = p.Id
inner join {lotName}Basic b on p.EntityId = b.Id
where [Name] like '%{textFilter?.Replace("'", "''")}%' and c.State <> 6 {organizationConditionQuery}
order by [Name]
offset {offset} rows fetch next {limit} rows only";

        public static string INSERT_LOT_USER(string lotName) => @"
insert into " + lotName + @"LotUser(lotId, userId)
values(@LotId, @UserId)
";

        public static string DELETE_LOT_USER(string lotName) => @"
delete " + lotName + @"LotUser
where LotId=@LotId and UserId=@UserId
";
    }
}
