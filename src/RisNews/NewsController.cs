/*
 * Exposes the news records in RisDbContext over HTTP: a filtered listing, a single fetch,
 * creation, a status change, a field update and deletion. Every action first writes an
 * ActionWorkflow note through ActionWorkflowService, so each call leaves an audit entry before the
 * database is read or changed. The four write actions call PermissionVerificator with one shared
 * permission key before that note, while the two reads rely only on class-level authorization.
 * NewsFilterDto turns optional filter fields into a single predicate that the listing applies
 * inside its query.
 */
using AbInfrastructure.EntityData.Linq;
using LanriZa.ActionWorkflows.Models;
using LanriZa.ActionWorkflows.Services;
using LanriZa.Infrastructure.Attributes;
using LanriZa.Infrastructure.Permissions;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Web.Http;

namespace LanriZa.RisNews
{
    /// <summary>
    /// Authorize on the class covers every action here, so none of them is reachable anonymously;
    /// the public read path is NewsPortalController.
    /// </summary>
    [Authorize]
    [RoutePrefix("api/news")]
    public class NewsController : ApiController
    {
        private readonly RisDbContext context;
        private readonly PermissionVerificator permissionVerificator;
        private readonly ActionWorkflowService actionWorkflowService;
        
        public NewsController(RisDbContext context, PermissionVerificator permissionVerificator, ActionWorkflowService actionWorkflowService)
        {
            this.context = context;
            this.permissionVerificator = permissionVerificator;
            this.actionWorkflowService = actionWorkflowService;
            
        }

        [HttpPost]
        [Route("filtered")]
        public IHttpActionResult GetNews(NewsFilterDto filter)
        {
            // The note is created before the query runs, so the request is recorded even when the
            // query itself fails.
            var workflow = new ActionWorkflow { Note = "News:GetNews: Преглед на новини" };
            actionWorkflowService.Create(workflow);
            // The predicate is an expression tree, so the filter is part of the query; results
            // come highest Id first, and an empty filter returns every news record.
            var model = context.Set<News>().Where(filter.GetPredicate()).OrderByDescending(e => e.Id).ToList();
            return Ok(model);
        }

        [HttpGet]
        [Route("{newsId:int}")]
        public IHttpActionResult GetPieceOfNews(int newsId)
        {
            var workflow = new ActionWorkflow { Note = $"News:GetPieceOfNews: Преглед на новина с id: {newsId}" };
            actionWorkflowService.Create(workflow);
            // Single throws when no news has this id, so an unknown id never produces an empty Ok
            // response.
            var model = context.Set<News>()
            .Single(e => e.Id == newsId);
            return Ok(model);
        }

        /// <summary>
        /// With no verb attribute, Web API matches this action to POST through its Post name
        /// prefix.
        /// </summary>
        [Route("")]
        public IHttpActionResult Post(News news)
        {
            // The permission check comes before both the audit note and the insert, the same order
            // every write action here follows.
            permissionVerificator.VerifyInternalUser("registerRnd#edit");
            var workflow = new ActionWorkflow { Note = $"News:Post: Създаване на новина" };
            actionWorkflowService.Create(workflow);
            context.Set<News>().Add(news);
            context.SaveChanges();
            return Ok(news);
        }

        [HttpPut]
        [Route("{newsId:int}/changeStatus")]
        public IHttpActionResult ChangeStatus(int newsId, [FromBody]NewsStatus newStatus)
        {
            permissionVerificator.VerifyInternalUser("registerRnd#edit");
            var workflow = new ActionWorkflow { Note = $"News:ChangeStatus: Промяна на статус на новина с id: {newsId} към статус: {newStatus.ToString()}" };
            actionWorkflowService.Create(workflow);
            var model = context.Set<News>().Single(e => e.Id == newsId);
            // Only NewsStatus is changed, and the response body is the stored status value rather
            // than the whole record.
            model.NewsStatus = newStatus;
            context.SaveChanges();
            return Ok(model.NewsStatus);
        }

        [HttpPut]
        [Route("{newsId:int}")]
        public void UpdateNews(int newsId, News news)
        {
            permissionVerificator.VerifyInternalUser("registerRnd#edit");
            var workflow = new ActionWorkflow { Note = $"News:Put: Поправка на новина с id: {newsId}" };
            actionWorkflowService.Create(workflow);
            var entity = context.Set<News>().Single(e => e.Id == newsId);
            entity.Title = news.Title;
            entity.TitleAlt = news.TitleAlt;
            entity.Description = news.Description;
            entity.DescriptionAlt = news.DescriptionAlt;
            entity.PublishDate = news.PublishDate;
            entity.ExpireDate = news.ExpireDate;
            context.SaveChanges();
        }

        [HttpDelete]
        [Route("{newsId:int}")]
        public void DeleteNews(int newsId)
        {
            permissionVerificator.VerifyInternalUser("registerRnd#edit");
            var workflow = new ActionWorkflow { Note = $"News:Delete: Изтриване на новина с id: {newsId}" };
            actionWorkflowService.Create(workflow);
            // The record is loaded first because Remove takes an entity; an unknown id throws
            // here, before anything is removed.
            var entity = context.Set<News>().Single(e => e.Id == newsId);
            context.Set<News>().Remove(entity);            
            context.SaveChanges();
        }
    }

    public class NewsFilterDto
    {
        public DateTime? PublishDate { get; set; }
        public DateTime? ExpireDate { get; set; }
        public NewsStatus? NewsStatus { get; set; }

        /// <summary>
        /// Starts from an always-true predicate and ANDs one exact-equality test for each field
        /// that has a value. With only NewsStatus set, every news with that status matches; with
        /// nothing set, every news matches.
        /// </summary>
        public Expression<Func<News, bool>> GetPredicate()
        {
            var predicate = PredicateBuilder.True<News>();
            if(PublishDate.HasValue)
            {
                // Equality compares the full DateTime, time of day included, so a value with a
                // time part matches only records stored with that same instant.
                predicate = predicate.And(e => e.PublishDate == PublishDate.Value); 
            }
            if (ExpireDate.HasValue)
            {
                predicate = predicate.And(e => e.ExpireDate == ExpireDate.Value);
            }
            if (NewsStatus.HasValue)
            {
                predicate = predicate.And(e => e.NewsStatus == NewsStatus.Value);
            }
            return predicate;
        }
    }
}
