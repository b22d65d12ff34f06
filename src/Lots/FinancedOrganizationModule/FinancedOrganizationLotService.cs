/*
 * Opens and cancels modifications of a financed organization lot's commit. StartModification needs
 * a released commit and has lotService create the target for the current user. It copies three
 * single parts and two part collections from the released commit, then adds and saves the target.
 * CancelModification fetches the modification commit from lotService, cancels the same five parts,
 * lets lotService close the commit and saves once.
 */
using AbInfrastructure.Register;
using LanriZa.FinancedOrganizationModule.Models;
using LanriZa.FinancedOrganizationModule.Models.Parts;
using LanriZa.Infrastructure.DomainValidation;
using LanriZa.Infrastructure.OAuth;
using System.Data.Entity;
using System.Linq;
using FinancedOrganizationState = AbInfrastructure.Register.CommitState;

namespace LanriZa.Lots.FinancedOrganizationModule
{
	public class FinancedOrganizationLotService
	{
		private readonly RisDbContext context;
		private readonly LotService<FinancedOrganizationLot, FinancedOrganizationCommit> lotService;

		private readonly UserContext userContext;
		private readonly DomainValidator validator;

		public FinancedOrganizationLotService(RisDbContext context, LotService<FinancedOrganizationLot, FinancedOrganizationCommit> lotService, UserContext userContext, DomainValidator validator)
		{
			this.context = context;
			this.lotService = lotService;
			this.userContext = userContext;
			this.validator = validator;
		}

		public FinancedOrganizationCommit StartModification(int lotId)
		{
			// SingleOrDefault returns null when no released commit exists, which the next line
			// turns into the Lot_CommitAlreadyHasModification error; two released commits throw
			// here instead.
			var source = new FinancedOrganizationCommit().GetAggregateRootIncludes(context).SingleOrDefault(e => e.LotId == lotId && e.State == FinancedOrganizationState.Released);

			if (source == null) validator.ThrowErrorMessage(SystemErrorCode.Lot_CommitAlreadyHasModification);

			var target = lotService.StartModification(lotId, userContext.UserId);

			// The new commit starts without a group modification id.
			target.GroupModificationId = null;

			target.FinancedOrganizationBasicPart = SinglePartService.StartModification(source.FinancedOrganizationBasicPart);

			target.FinancedOrganizationCorrespondencePart = SinglePartService.StartModification(source.FinancedOrganizationCorrespondencePart);

			target.FinancedOrganizationOtherPart = SinglePartService.StartModification(source.FinancedOrganizationOtherPart);

			// Financing and manager parts are collections, so PartService copies them; the other
			// three are single parts.
			target.FinancedOrganizationFinancingParts = PartService.StartModification(source.FinancedOrganizationFinancingParts);

			target.FinancedOrganizationManagerParts = PartService.StartModification(source.FinancedOrganizationManagerParts);

			context.FinancedOrganizationCommits.Add(target);

			context.SaveChanges();

			return target;
		}

		public FinancedOrganizationCommit CancelModification(int lotId)
		{
			var sourceCommit = lotService.GetModificationCommit(lotId);

			SinglePartService.CancelModification(sourceCommit.FinancedOrganizationBasicPart, context);

			SinglePartService.CancelModification(sourceCommit.FinancedOrganizationCorrespondencePart, context);

			SinglePartService.CancelModification(sourceCommit.FinancedOrganizationOtherPart, context);

			PartService.CancelModification(sourceCommit.FinancedOrganizationFinancingParts, context);

			PartService.CancelModification(sourceCommit.FinancedOrganizationManagerParts, context);

			var target = lotService.CancelModification(sourceCommit);

			// One SaveChanges stores the part cancellations and the commit change together.
			context.SaveChanges();

			return target;
		}
	}
}
