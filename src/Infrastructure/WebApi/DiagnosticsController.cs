/*
 * Provides diagnostic Web API endpoints, one of which copies person ids from a second database
 * onto lots. LinkScientists reads id and uic pairs with Dapper and matches each uic to the
 * highest-Id scientist commit. It sets that commit's lot's register person id and writes
 * everything with one SaveChanges at the end.
 */
namespace LanriZa.Infrastructure.WebApi
{
    using Dapper;
    using MySqlConnection = SqlClient.SqlConnection;
    using System;
    using System.Collections.Generic;
    using System.Data.Entity;
    using System.Linq;
    using System.Web.Http;

    [RoutePrefix("api/Diagnostics")]
    public class DiagnosticsController : ApiController
    {
        private readonly RisDbContext context;

        private readonly RegisterDissertationsIntegrationModule.RdRepository rdRepository;

        public DiagnosticsController(RisDbContext context, RegisterDissertationsIntegrationModule.RdRepository rdRepository)
        {
            this.rdRepository = rdRepository;
            this.context = context;
        }

        /// <summary>
        /// Тестот контроллер диагностики.
        /// </summary>
        [Route("Test"), HttpGet]
        public void Test()
        {
        }

        /// <summary>
        /// Связывание лотов соискателей ученой степени с записями в регистре диссератциий.
        /// </summary>
        [Route("LinkScientists"), HttpGet]
        public void LinkScientists()
        {
            var persons = new List<Rd>();

            using (var connection = new MySqlConnection(Infrastructure.Configuration.ConfigurationProvider.Configuration.RegisterDissertationsConnectionString))
            {
                // The egn column is aliased to uic so that Dapper maps it onto Rd.Uic by name.
                persons = connection.Query<Rd>("select p.id, p.egn as uic from peoples p").ToList();
            }

            foreach (var person in persons)
            {
                // A person with no matching commit makes First throw, and the empty catch skips
                // that person so the loop goes on.
                try
                {
                    // Including Lot loads the lot along with the commit, and the highest Id wins
                    // when several commits share the uic.
                    var scientistCommit = context.ScientistCommits.Include(e => e.Lot).OrderByDescending(e => e.Id)
                        .First(e => e.ScientistBasicPart.Entity.Uic == person.Uic);
                    scientistCommit.Lot.RegisterDissertationsPersonId = person.Id;
                }
                catch (Exception)
                {
                }
            }

            context.SaveChanges();
        }

        /// <summary>
        /// Rd.
        /// </summary>
        public class Rd
        {
            public int Id { get; set; }

            public string Uic { get; set; }
        }
    }
}
