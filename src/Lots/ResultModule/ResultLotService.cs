/*
 * Opens, cancels and restores modifications of result lots by pairing commits from the generic
 * LotService with three single parts: basic, author and data. StartModification copies the three
 * parts of the Actual commit onto a new commit and saves it. CancelModification cancels them
 * before the commit itself and saves once. RevertEraseModification rebuilds a commit from the
 * Deleted commit's parts and returns it without saving.
 */
using System;
using System.Linq;
using System.Data.Entity;
using AbInfrastructure.Register;
using AbInfrastructure.EntityData.Linq;
using LanriZa.Infrastructure.OAuth;
using LanriZa.Infrastructure.DomainValidation;
using LanriZa.ResultModule.Models;

namespace LanriZa.Lots.ResultModule
{
    public class ResultLotService
    {
        private readonly RisDbContext context;
        private readonly LotService<ResultLot, ResultCommit> lotService;
        private readonly UserContext userContext;
        private readonly DomainValidator validator;

        public ResultLotService(RisDbContext context, LotService<ResultLot, ResultCommit> lotService, UserContext userContext, DomainValidator validator)
        {
            this.context = context;
            this.lotService = lotService;
            this.userContext = userContext;
            this.validator = validator;
        }

        /// <summary>
        /// Fails through the validator when the lot has no Actual commit; SingleOrDefault throws
        /// InvalidOperationException if there is more than one.
        /// </summary>
        public ResultCommit StartModification(int lotId)
        {
            var modificationCommit = new ResultCommit()
                .GetAggregateRootIncludes(context)
                .SingleOrDefault(e => e.LotId == lotId && e.State == CommitState.Actual);

            if (modificationCommit is null)
            {
                validator.ThrowErrorMessage(SystemErrorCode.Lot_CommitAlreadyHasModification);
            }

            var commit = lotService.StartModification(lotId, userContext.UserId);

            // A modification opened here is never linked to a group modification, whatever
            // lotService.StartModification set.
            commit.GroupModificationId = null;
            
            // Each of the three parts goes through SinglePartService and replaces the matching
            // navigation on the new commit.
            commit.ResultBasicPart = SinglePartService.StartModification(modificationCommit.ResultBasicPart);
            commit.ResultAuthorPart = SinglePartService.StartModification(modificationCommit.ResultAuthorPart);
            commit.ResultDataPart = SinglePartService.StartModification(modificationCommit.ResultDataPart);

            // The commit and its copied parts are written by this single SaveChanges, without a
            // transaction.
            context.ResultCommits.Add(commit);
            context.SaveChanges();
            return commit;
        }

        /// <summary>
        /// The three parts are cancelled against the context before lotService cancels the commit,
        /// and one SaveChanges persists both steps.
        /// </summary>
        public ResultCommit CancelModification(int lotId)
        {
            var modificationCommit = lotService.GetModificationCommit(lotId);

            SinglePartService.CancelModification(modificationCommit.ResultBasicPart, context);
            SinglePartService.CancelModification(modificationCommit.ResultAuthorPart, context);
            SinglePartService.CancelModification(modificationCommit.ResultDataPart, context);

            var commit = lotService.CancelModification(modificationCommit);
            context.SaveChanges();
            return commit;
        }

        /// <summary>
        /// Single throws InvalidOperationException unless exactly one Deleted commit exists. When
        /// intermediate is true, userId must have a value or .Value throws. The returned commit is
        /// neither added nor saved here.
        /// </summary>
        public ResultCommit RevertEraseModification(int lotId, bool intermediate = false, int? userId = null)
        {
            var deletedCommit = new ResultCommit()
                .GetAggregateRootIncludes(context)
                .Single(e => e.LotId == lotId && e.State == CommitState.Deleted);

            ResultCommit commit;

            if (intermediate)
            {
                commit = lotService.StartModificationRevertErase(lotId, userId.Value);
            }
            else
            {
                commit = lotService.RevertEraseModification(deletedCommit.LotId);
            }

            // All three parts are copied from the Deleted commit, so the returned commit starts
            // from the deleted content.
            commit.ResultBasicPart = SinglePartService.StartModification(deletedCommit.ResultBasicPart);
            commit.ResultAuthorPart = SinglePartService.StartModification(deletedCommit.ResultAuthorPart);
            commit.ResultDataPart = SinglePartService.StartModification(deletedCommit.ResultDataPart);
            
            return commit;
        }
    }
}
