/*
 * Writes audit records of actions to the database and removes them when a lot is deleted. Create
 * stamps each record with the time in UTC, the current user when one can be read, the request's
 * address, path and verb, and the innermost open context as parent, then saves at once.
 * CreateContext and CloseContext push and pop record ids on a per-instance stack, so they must be
 * called in matching pairs around nested work. DeleteByLotId deletes every record tied to one lot,
 * then writes one unlinked record through Create noting the deletion.
 */
using AbInfrastructure.Register;
using LanriZa.ActionWorkflows.Models;
using LanriZa.Infrastructure.OAuth;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace LanriZa.ActionWorkflows.Services
{
    public class ActionWorkflowService
    {
        private readonly RisDbContext context;
        private readonly UserContext userContext;
        /// <summary>
        /// Stack of open parent ids, kept in this service instance only; the last element is the
        /// innermost context.
        /// </summary>
        private List<int> ActionWorkflowContext = new List<int>();
        /// <summary>
        /// These constants equal the class names of the lot types and are matched against the
        /// runtime type name in DeleteByLotId.
        /// </summary>
        private const string organizationLot = "OrganizationLot";
        private const string scientistLot = "ScientistLot";
        private const string projectLot = "ProjectLot";
        private const string competitionLot = "CompetitionLot";
        private const string complexLot = "ComplexLot";
        private const string financedOrganizationLot = "FinancedOrganizationLot";
        private const string financedPersonLot = "FinancedPersonLot";
        private const string financingOrganizationLot = "FinancingOrganizationLot";
        private const string programLot = "ProgramLot";
        private const string purposeLot = "PurposeLot";
        private const string resultLot = "ResultLot";

        public ActionWorkflowService(RisDbContext context, UserContext userContext)
        {
            this.context = context;
            this.userContext = userContext;
        }

        /// <summary>
        /// Pushes a context: records created until the matching CloseContext get this id as
        /// ParentId. Example: CreateContext(5) then CreateContext(9) makes new records children of
        /// 9.
        /// </summary>
        public void CreateContext(int actionWorkflowId)
        {
            ActionWorkflowContext.Add(actionWorkflowId);
        }

        public void CloseContext()
        {
            // Pops the innermost id, so it must follow a matching CreateContext; on an empty stack
            // RemoveAt(-1) throws ArgumentOutOfRangeException.
            ActionWorkflowContext.RemoveAt(ActionWorkflowContext.Count - 1);
        }

        public void Create(ActionWorkflow actionWorkflow)
        {
            if (ActionWorkflowContext.Count != 0)
            {
                // The innermost context wins: with the stack [5, 9] the parent is 9; with an empty
                // stack ParentId is left as the caller set it.
                actionWorkflow.ParentId = ActionWorkflowContext.Last();
            }

            actionWorkflow.EventDate = DateTime.UtcNow;

            try
            {
                // If reading the user id throws, the record is still saved, with no user.
                actionWorkflow.UserId = userContext.UserId;
            }
            catch (Exception)
            {
                actionWorkflow.UserId = null;
            }

            actionWorkflow = this.ConstructRequestInformation(actionWorkflow);

            // Each call saves at once, so every record is committed on its own, together with any
            // other pending changes in the shared context.
            context.ActionWorkflows.Add(actionWorkflow);

            context.SaveChanges();
        }

        /// <summary>
        /// Removes all actionWorkflows for given lot.
        /// Creates new actionWorkflow which contains info that lot with such number was deleted.
        /// The new actionWorkflow does not contain any lot relations.
        /// </summary>
        /// <typeparam name="TLot">Lot Type</typeparam>
        /// <param name="lotId">Id of the lot which is about to be deleted</param>
        public void DeleteByLotId<TLot>(int lotId)
            where TLot : Lot
        {
            // Single throws if no lot of this type has the id, before anything is removed. The lot
            // is loaded first because its Number is needed for the note after its records are
            // gone.
            TLot lot = this.context.Set<TLot>().Single(e => e.Id == lotId);
            string lotType = null;
            List<ActionWorkflow> actionWorkflows = new List<ActionWorkflow>();

            // Dispatches on the runtime class name, not on TLot; a name matching none of the cases
            // leaves the list empty and lotType null, so no records are removed.
            switch (lot.GetType().Name)
            {
                case organizationLot:
                    actionWorkflows = this.context.ActionWorkflows.Where(e => e.OrganizationLotId == lotId).ToList();
                    lotType = "организация";
                    break;
                case scientistLot:
                    actionWorkflows = this.context.ActionWorkflows.Where(e => e.ScientistLotId == lotId).ToList();
                    lotType = "учен";
                    break;
                case projectLot:
                    actionWorkflows = this.context.ActionWorkflows.Where(e => e.ProjectLotId == lotId).ToList();
                    lotType = "проект";
                    break;
                case purposeLot:
                    actionWorkflows = this.context.ActionWorkflows.Where(e => e.PurposeLotId == lotId).ToList();
                    lotType = "цел";
                    break;
                case resultLot:
                    actionWorkflows = this.context.ActionWorkflows.Where(e => e.ResultLotId == lotId).ToList();
                    lotType = "резултат";
                    break;
                case complexLot:
                    actionWorkflows = this.context.ActionWorkflows.Where(e => e.ComplexLotId == lotId).ToList();
                    lotType = "комплекс";
                    break;
                case competitionLot:
                    actionWorkflows = this.context.ActionWorkflows.Where(e => e.CompetitionLotId == lotId).ToList();
                    lotType = "конкурс";
                    break;
                case financedOrganizationLot:
                    actionWorkflows = this.context.ActionWorkflows.Where(e => e.FinancedOrganizationLotId == lotId).ToList();
                    lotType = "финансирана организация";
                    break;
                case financedPersonLot:
                    actionWorkflows = this.context.ActionWorkflows.Where(e => e.FinancedPersonLotId == lotId).ToList();
                    lotType = "финансирано лице";
                    break;
                case financingOrganizationLot:
                    actionWorkflows = this.context.ActionWorkflows.Where(e => e.FinancingOrganizationLotId == lotId).ToList();
                    lotType = "финансираща организация";
                    break;
                case programLot:
                    actionWorkflows = this.context.ActionWorkflows.Where(e => e.ProgramLotId == lotId).ToList();
                    lotType = "програма";
                    break;
            }

            // Records are removed and saved before the note is written, so the deletion stays
            // committed even if creating the note fails.
            this.context.ActionWorkflows.RemoveRange(actionWorkflows);
            this.context.SaveChanges();

            // The note has no lot link, so it stays valid once the lot itself is deleted; it still
            // gets a ParentId if a context is open.
            var newActionWorkflow = new ActionWorkflow()
            {
                Note = $"LotDelete: Партида на {lotType} с номер {lot.Number} бе изтрита от базата"
            };

            this.Create(newActionWorkflow);
        }

        private ActionWorkflow ConstructRequestInformation(ActionWorkflow actionWorkflow)
        {
            // Outside an HTTP request, Ip, Url and Verb keep whatever values the caller set.
            if (HttpContext.Current != null && HttpContext.Current.Request != null)
            {
                // A non-blank X-Forwarded-For header takes precedence over the socket address and
                // is stored as sent.
                actionWorkflow.Ip = !string.IsNullOrWhiteSpace(System.Web.HttpContext.Current.Request.Headers["X-Forwarded-For"]) ? System.Web.HttpContext.Current.Request.Headers["X-Forwarded-For"] : System.Web.HttpContext.Current.Request.UserHostAddress;
                // Request.Path excludes the query string.
                actionWorkflow.Url = System.Web.HttpContext.Current.Request.Path;
                actionWorkflow.Verb = System.Web.HttpContext.Current.Request.HttpMethod;
            }

            return actionWorkflow;
        }
    }
}
