/*
 * Opens and cancels modifications of a complex lot's commit. A released source commit is loaded
 * and lotService creates the target. The basic, correspondence and organization parts are then
 * copied across. On cancel those parts are reversed instead, before lotService closes the
 * modification commit and the context is saved.
 */
using AbInfrastructure.Register;
using LanriZa.ComplexModule.Models;
using LanriZa.Infrastructure.DomainValidation;
using LanriZa.Infrastructure.OAuth;
using System;
using System.Data.Entity;
using System.Linq;
using ComplexState = AbInfrastructure.Register.CommitState;

namespace LanriZa.Lots.ComplexModule
{
	public class ComplexLotService
	{
		private readonly RisDbContext context;
		private readonly LotService<ComplexLot, ComplexCommit> lotService;

		private readonly UserContext userContext;
		private readonly DomainValidator validator;

		public ComplexLotService(RisDbContext context, LotService<ComplexLot, ComplexCommit> lotService, UserContext userContext, DomainValidator validator)
		{
			this.context = context;
			this.lotService = lotService;
			this.userContext = userContext;
			this.validator = validator;
		}

		public ComplexCommit StartModification(int lotId)
		{
			// Single throws unless exactly one released commit exists; no validator error is
			// raised on this path.
			var source = new ComplexCommit().GetAggregateRootIncludes(context).Single(e => e.LotId == lotId && e.State == ComplexState.Released);

			var target = lotService.StartModification(lotId, userContext.UserId);

			target.GroupModificationId = null;

			target.ComplexBasicPart = SinglePartService.StartModification(source.ComplexBasicPart);

			target.ComplexCorrespondencePart = SinglePartService.StartModification(source.ComplexCorrespondencePart);

			target.ComplexOrganizationParts = PartService.StartModification(source.ComplexOrganizationParts);

			context.ComplexCommits.Add(target);

			context.SaveChanges();

			return target;
		}

		public ComplexCommit CancelModification(int lotId)
		{
			var sourceCommit = lotService.GetModificationCommit(lotId);

			SinglePartService.CancelModification(sourceCommit.ComplexBasicPart, context);

			SinglePartService.CancelModification(sourceCommit.ComplexCorrespondencePart, context);

			// The organization parts are a collection and go through PartService, while the single
			// parts go through SinglePartService.
			PartService.CancelModification(sourceCommit.ComplexOrganizationParts, context);

			var target = lotService.CancelModification(sourceCommit);

			context.SaveChanges();

			return target;
		}
	}
}
