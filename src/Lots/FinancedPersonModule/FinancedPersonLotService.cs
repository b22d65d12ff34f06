/*
 * Opens and cancels modifications of a financed person lot's commit. StartModification loads the
 * released commit and has lotService create a target for the current user. It copies the basic,
 * correspondence and other single parts plus the financing part collection, then adds and saves
 * the target. CancelModification cancels those four parts on the modification commit, lets
 * lotService close it, and saves once.
 */
using AbInfrastructure.Register;
using LanriZa.FinancedPersonModule.Models;
using LanriZa.Infrastructure.DomainValidation;
using LanriZa.Infrastructure.OAuth;
using System.Data.Entity;
using System.Linq;
using FinancedPersonState = AbInfrastructure.Register.CommitState;


namespace LanriZa.Lots.FinancedPersonModule
{
    public class FinancedPersonLotService
    {
        private readonly RisDbContext context;
        private readonly LotService<FinancedPersonLot, FinancedPersonCommit> lotService;

        private readonly UserContext userContext;
        private readonly DomainValidator validator;

        public FinancedPersonLotService(RisDbContext context, LotService<FinancedPersonLot, FinancedPersonCommit> lotService,
            UserContext userContext,
            DomainValidator validator)
        {
            this.context = context;
            this.lotService = lotService;
            this.userContext = userContext;
            this.validator = validator;
        }

        public FinancedPersonCommit StartModification(int lotId)
        {
            // Only a Released commit qualifies; SingleOrDefault gives null when none exists and
            // throws when several do.
            var source = new FinancedPersonCommit().GetAggregateRootIncludes(context)
                .SingleOrDefault(e => e.LotId == lotId && e.State == FinancedPersonState.Released);

            // The lines below dereference source, so they rely on this call not returning normally
            // when source is null.
            if (source == null) validator.ThrowErrorMessage(SystemErrorCode.Lot_CommitAlreadyHasModification);

            var target = lotService.StartModification(lotId, userContext.UserId);

            target.GroupModificationId = null;

            target.FinancedPersonBasicPart = SinglePartService.StartModification(source.FinancedPersonBasicPart);

            target.FinancedPersonCorrespondencePart = SinglePartService.StartModification(source.FinancedPersonCorrespondencePart);

            target.FinancedPersonOtherPart = SinglePartService.StartModification(source.FinancedPersonOtherPart);

            target.FinancedPersonFinancingParts = PartService.StartModification(source.FinancedPersonFinancingParts);

			context.FinancedPersonCommits.Add(target);

			context.SaveChanges();

			return target;
        }

		public FinancedPersonCommit CancelModification(int lotId)
		{
			// Parts are cancelled on the commit that lotService reports as the lot's modification,
			// before that commit itself is cancelled.
			var sourceCommit = lotService.GetModificationCommit(lotId);

			SinglePartService.CancelModification(sourceCommit.FinancedPersonBasicPart, context);

			SinglePartService.CancelModification(sourceCommit.FinancedPersonCorrespondencePart, context);

			SinglePartService.CancelModification(sourceCommit.FinancedPersonOtherPart, context);

			PartService.CancelModification(sourceCommit.FinancedPersonFinancingParts, context);

			var target = lotService.CancelModification(sourceCommit);

			context.SaveChanges();

			return target;
		}
	}
}
