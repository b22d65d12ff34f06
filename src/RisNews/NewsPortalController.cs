/*
 * Serves news to anonymous portal visitors: a captcha-guarded title search and a short summary
 * list. Both return only Published news, sorted by PublishDate with the newest first.
 */
using AbInfrastructure.EntityData.Linq;
using LanriZa.Portal.Captcha;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Web.Http;

namespace LanriZa.RisNews
{
    [RoutePrefix("api/Public/News")]
    public class NewsPortalController : ApiController
    {
        private readonly RisDbContext context;

        public NewsPortalController(RisDbContext context)
        {
            this.context = context;
            
        }
        
        /// <summary>
        /// titleWords is bound from the body as one raw string, while the captcha data for the
        /// CaptchaValidation attribute is bound from the query string.
        /// </summary>
        [HttpPost]
        [Route("search")]
        [CaptchaValidation]
        public IHttpActionResult GetNewsSearch([FromBody]string titleWords, [FromUri]CaptchaModel captcha)
        {
            var model = context.Set<News>().Where(GetPredicate(titleWords)).OrderByDescending(e=>e.PublishDate).ToList();
            return Ok(model);
        }

        [HttpGet]
        [Route("summary")]
        public IHttpActionResult GetNewsSummary([FromUri]int count)
        {
            // The Take size is capped at 10, so count 25 returns at most ten items and count 3
            // returns at most three.
            var model = context.Set<News>().Where(e => e.NewsStatus == RisNews.NewsStatus.Published).OrderByDescending(e => e.PublishDate).Take(count<10?count:10).ToList();
            return Ok(model);
        }

        /// <summary>
        /// Only the first five space-separated tokens are used, and tokens of two characters or
        /// fewer are dropped; each remaining word must appear in Title. For "a EU grant call" only
        /// grant and call are required, and an empty string leaves just the Published test.
        /// </summary>
        public Expression<Func<News, bool>> GetPredicate( string titleWords)
        {
            var predicate = PredicateBuilder.True<News>();

            predicate = predicate.And(e => e.NewsStatus == NewsStatus.Published);

            foreach (var word in titleWords.Split(' ').Take(5))
            {
                if(word.Length > 2)
                {
                    predicate = predicate.AndStringContains(e => e.Title, word);
                }                
            }
            return predicate;
        }
    }
}
