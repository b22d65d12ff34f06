using System.Data;
using System.Linq;
using Dapper;
using LanriZa.Infrastructure.Configuration;
using LanriZa.ScientistModule.Models;
using Npgsql;

namespace LanriZa.Lots.ScientistModule
{
    /// <summary>
    /// Tells whether a scientist's publication is selected in an assignment position of the
    /// dissertations database, where it is known by the part's InitialPartId, as specialities are.
    /// </summary>
    public class ScientistPublicationService
    {
        private readonly RisDbContext context;

        public ScientistPublicationService(RisDbContext context)
        {
            this.context = context;
        }

        /// <summary>
        /// Single throws when no publication part has this id.
        /// </summary>
        public bool HasSelectedPublication(int partId)
        {
            var initialPartId = context.Set<PublicationPart>().Where(e => e.Id == partId)
                .Select(e => e.InitialPartId).Single();

            using (IDbConnection dbConn = new NpgsqlConnection(ConfigurationProvider.Configuration.RegisterDissertationsConnectionString))
            {
                var getSql = @"select publicationid from assignmentpositionpublication where publicationid = @publicationid";

                return dbConn.Query<int>(getSql, new
                {
                    publicationid = initialPartId
                })
                    .Any();
            }
        }
    }
}
