/*
 * Opens, cancels and reverts modifications of a competition lot's commit. StartModification and
 * RevertEraseModification read a source commit and ask the shared lotService for a new target
 * commit. They then copy each part from the source into the target through SinglePartService or
 * PartService. CancelModification reverses the parts of the current modification commit, then
 * hands that commit back to lotService. Only StartModification and CancelModification save the
 * context themselves.
 */
using AbInfrastructure.Register;
using LanriZa.CompetitionModule.Models;
using LanriZa.Infrastructure.DomainValidation;
using LanriZa.Infrastructure.OAuth;
using System;
using System.Data.Entity;
using System.Linq;
using CompetitionState = AbInfrastructure.Register.CommitState;

namespace LanriZa.Lots.CompetitionModule
{
	public class CompetitionLotService
	{
		private readonly RisDbContext context;
		private readonly LotService<CompetitionLot, CompetitionCommit> lotService;

		private readonly UserContext userContext;
		private readonly DomainValidator validator;

		public CompetitionLotService(RisDbContext context, LotService<CompetitionLot, CompetitionCommit> lotService,
			UserContext userContext,
			DomainValidator validator)
		{
			this.context = context;
			this.lotService = lotService;
			this.userContext = userContext;
			this.validator = validator;
		}

		public CompetitionCommit StartModification(int lotId)
		{
			// Only a commit in the Released state can be the base of a modification;
			// SingleOrDefault gives null when there is none and throws if the lot has more than
			// one released commit.
			var source = new CompetitionCommit().GetAggregateRootIncludes(context).SingleOrDefault(e => e.LotId == lotId && e.State == CompetitionState.Released);

			// A missing released commit is reported as an existing modification; the lines below
			// dereference source, so they rely on this call not returning normally.
			if (source == null) validator.ThrowErrorMessage(SystemErrorCode.Lot_CommitAlreadyHasModification);

			var target = lotService.StartModification(lotId, userContext.UserId);

			// The new commit starts outside any group modification.
			target.GroupModificationId = null;

			// Each part is copied from the released source, not from target, so the modification
			// begins with the released data.
			target.CompetitionBasicPart = SinglePartService.StartModification(source.CompetitionBasicPart);

			target.CompetitionApplicationPart = SinglePartService.StartModification(source.CompetitionApplicationPart);

			target.CompetitionStatusPart = SinglePartService.StartModification(source.CompetitionStatusPart);

			target.CompetitionAssistancePart = SinglePartService.StartModification(source.CompetitionAssistancePart);

			target.CompetitionPersonParts = PartService.StartModification(source.CompetitionPersonParts);

			context.CompetitionCommits.Add(target);

			context.SaveChanges();

			return target;
		}

		public CompetitionCommit CancelModification(int lotId)
		{
			var sourceCommit = lotService.GetModificationCommit(lotId);

			// All parts are cancelled before lotService.CancelModification, and one SaveChanges
			// below writes the part changes and the commit change together.
			SinglePartService.CancelModification(sourceCommit.CompetitionBasicPart, context);

			SinglePartService.CancelModification(sourceCommit.CompetitionApplicationPart, context);

			SinglePartService.CancelModification(sourceCommit.CompetitionStatusPart, context);

			SinglePartService.CancelModification(sourceCommit.CompetitionAssistancePart, context);

			PartService.CancelModification(sourceCommit.CompetitionPersonParts, context);

			var target = lotService.CancelModification(sourceCommit);

			context.SaveChanges();

			return target;
		}

		public CompetitionCommit RevertEraseModification (int lotId, bool intermediate = false, int? userId = null) {


			// Single throws unless exactly one Erased commit exists for the lot.
			var source = new CompetitionCommit().GetAggregateRootIncludes(context).Single(e => e.LotId == lotId && e.State == CompetitionState.Erased);
			CompetitionCommit target;
			// With intermediate set, userId must be given; userId.Value throws
			// InvalidOperationException when it is null.
			if (intermediate)
			{
				target = lotService.StartModificationRevertErase(lotId, userId.Value);
			}
			else {
				target = lotService.RevertEraseModification(source.LotId);
			}
			target.CompetitionBasicPart = SinglePartService.StartModification(source.CompetitionBasicPart);

			target.CompetitionApplicationPart = SinglePartService.StartModification(source.CompetitionApplicationPart);

			target.CompetitionStatusPart = SinglePartService.StartModification(source.CompetitionStatusPart);

			target.CompetitionAssistancePart = SinglePartService.StartModification(source.CompetitionAssistancePart);

			target.CompetitionPersonParts = PartService.StartModification(source.CompetitionPersonParts);

			// Unlike StartModification, target is neither added to the context nor saved here.
			return target;
		}
	}
}
