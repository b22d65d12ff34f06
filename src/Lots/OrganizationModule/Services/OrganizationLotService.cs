/*
 * Starts and cancels a modification of an organization lot, with every step working on one shared
 * RisDbContext. StartModification loads the lot's committed commit with its aggregate includes and
 * asks the generic lot service for a new commit. It then fills each part of the new commit from
 * the committed one and saves it. CancelModification first removes unverified specialities that
 * the modification's speciality parts point to, saving along the way. It then hands each part, and
 * finally the commit itself, over for cancellation.
 */
using AbInfrastructure.Register;
using System.Data.Entity;
using System.Linq;
using LanriZa.Infrastructure.Attributes;
using LanriZa.Infrastructure.DomainValidation;
using LanriZa.Infrastructure.OAuth;
using LanriZa.ActionWorkflows.Services;
using LanriZa.Lots.OrganizationModule.Models.Parts;
using LanriZa.OrganizationModule;
using AbInfrastructure.EntityData.Models;
using System.Collections.Generic;

namespace LanriZa.Lots.OrganizationModule.Services
{
    public class OrganizationLotService
    {
        private readonly RisDbContext context;
        private readonly LotService<OrganizationLot, OrganizationCommit> lotService;
        private readonly UserContext userContext;
        private readonly DomainValidator validator;
        private readonly ActionWorkflowService actionWorkflowService;

        public OrganizationLotService(RisDbContext context, LotService<OrganizationLot, OrganizationCommit> lotService, UserContext userContext, DomainValidator validator, ActionWorkflowService actionWorkflowService)
        {
            this.context = context;
            this.lotService = lotService;
            this.userContext = userContext;
            this.validator = validator;
            this.actionWorkflowService = actionWorkflowService;
        }

        /// <summary>
        /// Creates a new modification commit for lot id, seeded from its committed commit; the
        /// commit is saved before it is returned.
        /// </summary>
        public OrganizationCommit StartModification(int id)
        {
            // SingleOrDefault yields null when the lot has no commit in Commited state and throws
            // when it has more than one.
            var actualCommit = new OrganizationCommit().GetAggregateRootIncludes(this.context)
                .SingleOrDefault(e => e.LotId == id && e.State == CommitState.Commited);
            // Without a committed commit there is nothing to copy the parts from, so the validator
            // is given an error code for this case.
            if (actualCommit == null)
            {
                validator.ThrowErrorMessage(SystemErrorCode.Lot_CommitAlreadyHasModification);
            }
            // The generic service builds the new commit for this lot and the current user; the
            // lines below overwrite its parts with ones derived from the committed commit.
            var res = lotService.StartModification(id, userContext.UserId);
            // Clearing the group link makes this a single-lot modification; CancelModification
            // only runs its group cleanup when this value is not null.
            res.GroupModificationId = default;
            // Single parts go through SinglePartService and part collections through PartService,
            // each given the matching part of the committed commit.
            res.OrganizationBasicPart = SinglePartService.StartModification(actualCommit.OrganizationBasicPart);
            res.OrganizationFinancingInformationPart = SinglePartService.StartModification(actualCommit.OrganizationFinancingInformationPart);
            res.OrganizationCorrespondencePart = SinglePartService.StartModification(actualCommit.OrganizationCorrespondencePart);
            res.OrganizationOtherPart = SinglePartService.StartModification(actualCommit.OrganizationOtherPart);
            res.OrganizationAdditionalPart = SinglePartService.StartModification(actualCommit.OrganizationAdditionalPart);
            res.EquipmentParts = PartService.StartModification(actualCommit.EquipmentParts);
            res.OrganizationManagerParts = PartService.StartModification(actualCommit.OrganizationManagerParts);
            res.OrganizationSpecialityParts = PartService.StartModification(actualCommit.OrganizationSpecialityParts);
            res.OrganizationAccreditedResearchAreaParts = PartService.StartModification(actualCommit.OrganizationAccreditedResearchAreaParts);
            res.OrganizationSupportStaffParts = PartService.StartModification(actualCommit.OrganizationSupportStaffParts);
            res.OrganizationProgramInterestParts = PartService.StartModification(actualCommit.OrganizationProgramInterestParts);
            // Adding and saving here stores the new commit and its parts before it is returned.
            context.OrganizationCommits.Add(res);
            context.SaveChanges();
            return res;
        }

        /// <summary>
        /// Cancels the lot's open modification, removing unverified specialities its speciality
        /// parts point to, and returns the result of the generic cancellation.
        /// </summary>
        public OrganizationCommit CancelModification(int lotId)
        {
            var modificationCommit = lotService.GetModificationCommit(lotId);
            // Collects the entities of speciality parts whose speciality is not yet verified; only
            // these can have their speciality deleted below.
            var aspSpecialities = modificationCommit.OrganizationSpecialityParts.Where(e => e.Entity.Speciality != null && !e.Entity.Speciality.IsVerified)
                .Select(e => e.Entity).ToList();
            foreach (var specialityPart in aspSpecialities)
            {
                // Parts whose link was cleared by an earlier pass of this loop fail this check and
                // are skipped.
                if (specialityPart.Speciality != null && specialityPart.SpecialityId.HasValue)
                {
                    var specialityForDelete = context.Specialities.Find(specialityPart.SpecialityId);
                    // The link is cleared before the speciality is removed, so no part is left
                    // pointing at a deleted row.
                    specialityPart.SpecialityId = default;
                    specialityPart.Speciality = default;
                    if (specialityForDelete != default)
                    {
                        // Example: parts A and B both point at unverified speciality 7; the pass
                        // for A clears both links and removes 7, then the pass for B finds
                        // Speciality null and does nothing.
                        foreach (var spec in aspSpecialities.Where(e => e.SpecialityId == specialityForDelete.Id).ToList())
                        {
                            spec.Speciality = default;
                            spec.SpecialityId = default;
                        }
                        context.Specialities.Remove(specialityForDelete);
                    }
                }
            }
            // Saving here writes the cleared links and removals, so the database query in the
            // group step sees them.
            context.SaveChanges();

            // For a group modification, unverified specialities created under that group are
            // removed only if no OrganizationSpecialities row still refers to them.
            if (modificationCommit.GroupModificationId != null)
            {
                foreach (var spec in context.Specialities.Where(e => e.CreatedByGroupModificationId == modificationCommit.GroupModificationId && !e.IsVerified).ToList())
                {
                    if (!context.OrganizationSpecialities.Any(e => e.SpecialityId == spec.Id))
                    {
                        context.Specialities.Remove(spec);
                    }
                }
            }
            context.SaveChanges();
            // Parts are cancelled only after the speciality cleanup, and the commit itself last,
            // through the generic lot service.
            SinglePartService.CancelModification(modificationCommit.OrganizationBasicPart, context);
            SinglePartService.CancelModification(modificationCommit.OrganizationFinancingInformationPart, context);
            SinglePartService.CancelModification(modificationCommit.OrganizationCorrespondencePart, context);
            SinglePartService.CancelModification(modificationCommit.OrganizationOtherPart, context);
            SinglePartService.CancelModification(modificationCommit.OrganizationOtherPart, context);
            SinglePartService.CancelModification(modificationCommit.OrganizationAdditionalPart, context);
            PartService.CancelModification(modificationCommit.EquipmentParts, context);
            PartService.CancelModification(modificationCommit.OrganizationManagerParts, context);
            PartService.CancelModification(modificationCommit.OrganizationSpecialityParts, context);
            PartService.CancelModification(modificationCommit.OrganizationAccreditedResearchAreaParts, context);
            PartService.CancelModification(modificationCommit.OrganizationSupportStaffParts, context);
            PartService.CancelModification(modificationCommit.OrganizationProgramInterestParts, context);
            var result = lotService.CancelModification(modificationCommit);
            context.SaveChanges();
            return result;
        }
    }
}
