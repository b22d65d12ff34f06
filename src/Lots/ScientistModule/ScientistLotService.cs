/*
 * Runs the commit lifecycle of scientist lots. It creates a scientist, opens a modification that
 * copies every part of the Active commit, cancels a modification, and reverts a commit that is
 * waiting for decision. The generic LotService handles the commit records, while SinglePartService
 * and PartService copy or cancel the three single parts and the five part collections. The same
 * eight part kinds are listed in each of these methods, so a new part kind must be added to all of
 * them. Create and StartModificationWithParent can also attach an academic title or academic rank
 * part that links the scientist to an organization lot, first working out whether that lot has a
 * parent organization lot. All work goes through one shared RisDbContext, saved at points each
 * method chooses.
 */
using AbInfrastructure.Register;
using LanriZa.AuthorizedRepresentative.GroupModificationModule.Models;
using LanriZa.Infrastructure.DomainValidation;
using LanriZa.Infrastructure.OAuth;
using LanriZa.Lots.OrganizationModule.Enums;
using LanriZa.Lots.ScientistModule.Models;
using LanriZa.ScientistModule;
using LanriZa.ScientistModule.Models;
using System;
using System.Data.Entity;
using System.Linq;

namespace LanriZa.Lots.ScientistModule
{
    public class ScientistLotService
    {
        /// <summary>
        /// Shared unit of work; every query and every SaveChanges in this service goes through it.
        /// </summary>
        private readonly RisDbContext context;
        /// <summary>
        /// Creates, starts, cancels and reverts the ScientistCommit records; this service builds
        /// the parts around them.
        /// </summary>
        private readonly LotService<ScientistLot, ScientistCommit> lotService;
        /// <summary>
        /// Supplies UserId, which is passed to lotService when a commit is created or a
        /// modification is started.
        /// </summary>
        private readonly UserContext userContext;
        /// <summary>
        /// Reports the SystemErrorCode errors used by the input and state checks.
        /// </summary>
        private readonly DomainValidator validator;

        public ScientistLotService(RisDbContext context, LotService<ScientistLot, ScientistCommit> lotService,
            UserContext userContext, DomainValidator validator)
        {
            this.context = context;
            this.lotService = lotService;
            this.userContext = userContext;
            this.validator = validator;
        }

        /// <summary>
        /// Registers a new scientist: it checks the UIC, creates a commit with its basic part, and
        /// can link the scientist to an organization. partTypeSelector defaults to
        /// CurrentAcademicRank. Passing null, or a value the switch does not handle, creates no
        /// link part even when organizationLotId is given.
        /// </summary>
        public ScientistCommit Create(ScientistBasic model, int? organizationLotId = null, int? groupModificationId = null, ChildModificationJoinType? partTypeSelector = ChildModificationJoinType.CurrentAcademicRank)
        {
            // A null or whitespace-only UIC is rejected before any database work.
            if (model.Uic == null || string.IsNullOrEmpty(model.Uic.Trim()))
            {
                validator.ThrowErrorMessage(SystemErrorCode.Person_UicEmpty);
            }

            // Duplicate check: a commit that is Active, Modification, Reorganized or
            // WaitingForDecision blocks creation when its UIC matches after trimming both sides,
            // so " 123 " and "123" count as the same scientist. Commits in any other state are
            // ignored.
            if (context.Set<ScientistCommit>().Include(e => e.ScientistBasicPart.Entity).Where(e => e.State == CommitState.Active || e.State == CommitState.Modification || e.State == CommitState.Reorganized || e.State == CommitState.WaitingForDecision).Any(e => !string.IsNullOrEmpty(e.ScientistBasicPart.Entity.Uic) && e.ScientistBasicPart.Entity.Uic.Trim() == model.Uic.Trim()))
            {
                validator.ThrowErrorMessage(SystemErrorCode.Person_UicExists);
            }

            // The commit is created first because its Id becomes the key of both the basic part
            // and the ScientistBasic entity below.
            ScientistCommit chm = lotService.Create(userContext.UserId, null);
            chm.GroupModificationId = groupModificationId;

            // Id and EntityId both take the commit Id, so the commit, its basic part and the
            // entity share one key.
            ScientistBasicPart f = new ScientistBasicPart
            {
                Id = chm.Id,
                EntityId = chm.Id,
                State = PartState.Active,
            };

            model.Id = chm.Id;

            context.ScientistBasicParts.Add(f);
            context.ScientistBasics.Add(model);
            // The commit, part and entity are saved before the organization lookup, so they are
            // already written if a later step throws.
            context.SaveChanges();

            if (organizationLotId.HasValue)
            {
                // Single() needs exactly one Active or Merged commit for the organization lot with
                // an Active or Merged basic part; zero or several matches throw. The value read is
                // that organization's own OrganizationLotId, which is null when it has no parent
                // lot.
                int? orgBaseLotId = context.OrganizationCommits.Include(e => e.OrganizationBasicPart.Entity).Where(e =>
                    e.LotId == organizationLotId &&
                    (e.State == CommitState.Active || e.State == CommitState.Merged) &&
                    (e.OrganizationBasicPart.State == PartState.Active ||
                     e.OrganizationBasicPart.State == PartState.Merged)).Single().OrganizationBasicPart.Entity.OrganizationLotId;

                // An organization with no parent lot counts as not a faculty; one with a parent
                // lot counts as a faculty.
                bool orgNotFaculty = !orgBaseLotId.HasValue;

                int? orgFacultyLotId = null;

                if (!orgNotFaculty)
                {
                    // Reads the parent lot again with the same filter, this time through
                    // SingleOrDefault. That value becomes the organization side of the link below.
                    orgFacultyLotId = context.OrganizationCommits.Include(e => e.OrganizationBasicPart.Entity)
                        .Where(s => s.LotId == organizationLotId &&
                                    (s.OrganizationBasicPart.State == PartState.Merged ||
                                     s.OrganizationBasicPart.State == PartState.Active) &&
                                    (s.State == CommitState.Active || s.State == CommitState.Merged))
                        .Select(s => s.OrganizationBasicPart.Entity.OrganizationLotId).SingleOrDefault();
                }

                if (partTypeSelector.HasValue)
                {
                    switch (partTypeSelector.Value)
                    {
                        case ChildModificationJoinType.CurrentAcademicRank:
                            // Worked case: organizationLotId 7 with parent lot 3 gives
                            // OrganizationLotId 3 and OrganizationFacultyLotId 7. If lot 7 has no
                            // parent, OrganizationLotId is 7 and OrganizationFacultyLotId is null.
                            ScientistAcademicTitlePart academicTitlePart = new ScientistAcademicTitlePart
                            {
                                CommitId = chm.Id,
                                State = PartState.Active,
                                Entity = new ScientistAcademicTitle()
                                {
                                    OrganizationLotId = orgNotFaculty ? organizationLotId : orgFacultyLotId,
                                    OrganizationFacultyLotId = orgNotFaculty ? null : organizationLotId,
                                    OrganizationRndType = OrganizationRndType.InRnd,
                                    IsCurrent = true
                                }
                            };

                            chm.ScientistAcademicTitleParts.Add(academicTitlePart);
                            // The first save gives the new part its database Id, which the next
                            // line reads.
                            context.SaveChanges();

                            // A newly created part is its own initial part, and the second save
                            // writes that self-reference.
                            academicTitlePart.InitialPartId = academicTitlePart.Id;
                            context.SaveChanges();

                            break;
                        case ChildModificationJoinType.PastAcademicRank:
                            // Same organization and faculty split as the current case, but the
                            // title is stored with IsCurrent false.
                            ScientistAcademicTitlePart paTitlePart = new ScientistAcademicTitlePart
                            {
                                CommitId = chm.Id,
                                State = PartState.Active,
                                Entity = new ScientistAcademicTitle()
                                {
                                    OrganizationLotId = orgNotFaculty ? organizationLotId : orgFacultyLotId,
                                    OrganizationFacultyLotId = orgNotFaculty ? null : organizationLotId,
                                    OrganizationRndType = OrganizationRndType.InRnd,
                                    IsCurrent = false
                                }
                            };

                            chm.ScientistAcademicTitleParts.Add(paTitlePart);
                            context.SaveChanges();

                            paTitlePart.InitialPartId = paTitlePart.Id;
                            context.SaveChanges();
                            break;
                        case ChildModificationJoinType.ScientificDegree:
                            // Academic ranks store the given organization lot directly, with no
                            // faculty split.
                            ScientistAcademicRankPart academicRankPart = new ScientistAcademicRankPart
                            {
                                CommitId = chm.Id,
                                State = PartState.Active,
                                Entity = new ScientistAcademicRank()
                                {
                                    OrganizationLotId = organizationLotId,
                                    OrganizationRndType = OrganizationRndType.InRnd,
                                }
                            };

                            chm.ScientistAcademicRankParts.Add(academicRankPart);
                            context.SaveChanges();

                            academicRankPart.InitialPartId = academicRankPart.Id;
                            context.SaveChanges();
                            break;
                    }
                }
            }

            // The returned commit is already saved, along with any link part.
            return chm;
        }

        /// <summary>
        /// Nacrt za promjena na naučen
        /// kopirajte postoečki commit odnosno podatocite za naučniot
        /// </summary>
        /// <param name="lotId">LotId na naučniot</param>
        public ScientistCommit StartModificationWithParent(int lotId, int organizationLotId,
            ChildModificationJoinType? partTypeSelector = null)
        {
            // Opens a modification like StartModification, then makes sure the scientist is linked
            // to organizationLotId. Only the Active commit is copied; if none exists, the error
            // reported is Lot_CommitAlreadyHasModification.
            ScientistCommit commit =
                new ScientistCommit().GetAggregateRootIncludes(context).SingleOrDefault(e => e.LotId == lotId && e.State == CommitState.Active);
            if (commit == null)
            {
                validator.ThrowErrorMessage(SystemErrorCode.Lot_CommitAlreadyHasModification);
            }

            // lotService creates the new modification commit, and the group link is cleared so the
            // commit is not tied to any group modification.
            ScientistCommit chm = lotService.StartModification(lotId, userContext.UserId);
            chm.GroupModificationId = null;

            // Each part of the Active commit goes through SinglePartService or PartService, and
            // the results become the parts of the new commit.
            chm.ScientistBasicPart = SinglePartService.StartModification(commit.ScientistBasicPart);
            chm.ScientistCorrespondencePart = SinglePartService.StartModification(commit.ScientistCorrespondencePart);
            chm.ScientistOtherPart = SinglePartService.StartModification(commit.ScientistOtherPart);
            chm.LanguageSkillParts = PartService.StartModification(commit.LanguageSkillParts);
            chm.PublicationParts = PartService.StartModification(commit.PublicationParts);
            chm.ScientistAcademicRankParts = PartService.StartModification(commit.ScientistAcademicRankParts);
            chm.ScientistAcademicTitleParts = PartService.StartModification(commit.ScientistAcademicTitleParts);
            chm.ScientistHonorableTitleParts = PartService.StartModification(commit.ScientistHonorableTitleParts);

            // The commit is only added to the context here. It is written by the SaveChanges
            // inside the link step; when no link is needed, this method saves nothing itself.
            context.ScientistCommits.Add(chm);


            // Checks the title parts of the Active commit, not the copies. A link counts as
            // present when organizationLotId appears as either the organization or the faculty of
            // any title, and a new link part is created only when none matches.
            if (!context.ScientistAcademicTitleParts.Any(e => e.CommitId == commit.Id && (e.Entity.OrganizationLotId == organizationLotId || e.Entity.OrganizationFacultyLotId == organizationLotId)))
            {
                // Same parent-lot lookup as in Create; Single() throws unless exactly one matching
                // organization commit exists.
                int? orgBaseLotId = context.OrganizationCommits.Include(e => e.OrganizationBasicPart.Entity).Where(e =>
                    e.LotId == organizationLotId &&
                    (e.State == CommitState.Active || e.State == CommitState.Merged) &&
                    (e.OrganizationBasicPart.State == PartState.Active ||
                     e.OrganizationBasicPart.State == PartState.Merged)).Single().OrganizationBasicPart.Entity.OrganizationLotId;

                bool orgNotFaculty = !orgBaseLotId.HasValue;

                int? orgFacultyLotId = null;

                if (!orgNotFaculty)
                {
                    orgFacultyLotId = context.OrganizationCommits.Include(e => e.OrganizationBasicPart.Entity)
                        .Where(s => s.LotId == organizationLotId &&
                                    (s.OrganizationBasicPart.State == PartState.Merged ||
                                     s.OrganizationBasicPart.State == PartState.Active) &&
                                    (s.State == CommitState.Active || s.State == CommitState.Merged))
                        .Select(s => s.OrganizationBasicPart.Entity.OrganizationLotId).SingleOrDefault();
                }

                // A null selector falls back to CurrentAcademicRank, so the switch below always
                // runs.
                if (!partTypeSelector.HasValue) partTypeSelector = ChildModificationJoinType.CurrentAcademicRank;

                if (partTypeSelector.HasValue)
                {
                    switch (partTypeSelector.Value)
                    {
                        case ChildModificationJoinType.CurrentAcademicRank:
                            // The (int?) cast gives both branches of the conditional the type
                            // int?, because organizationLotId is a non-nullable int in this
                            // method.
                            ScientistAcademicTitlePart academicTitlePart = new ScientistAcademicTitlePart
                            {
                                CommitId = chm.Id,
                                State = PartState.Active,
                                Entity = new ScientistAcademicTitle()
                                {
                                    OrganizationLotId = orgNotFaculty ? organizationLotId : orgFacultyLotId,
                                    OrganizationFacultyLotId = orgNotFaculty ? null : (int?)organizationLotId,
                                    OrganizationRndType = OrganizationRndType.InRnd,
                                    IsCurrent = true
                                }
                            };

                            chm.ScientistAcademicTitleParts.Add(academicTitlePart);
                            // This save writes the new commit, its copied parts and this part,
                            // which gives the part its Id.
                            context.SaveChanges();

                            // InitialPartId is set on the tracked part only; this method calls no
                            // SaveChanges after it, in any of the three cases.
                            academicTitlePart.InitialPartId = academicTitlePart.Id;

                            break;
                        case ChildModificationJoinType.PastAcademicRank:
                            ScientistAcademicTitlePart paTitlePart = new ScientistAcademicTitlePart
                            {
                                CommitId = chm.Id,
                                State = PartState.Active,
                                Entity = new ScientistAcademicTitle()
                                {
                                    OrganizationLotId = orgNotFaculty ? organizationLotId : orgFacultyLotId,
                                    OrganizationFacultyLotId = orgNotFaculty ? null : (int?)organizationLotId,
                                    OrganizationRndType = OrganizationRndType.InRnd,
                                    IsCurrent = false
                                }
                            };

                            chm.ScientistAcademicTitleParts.Add(paTitlePart);
                            context.SaveChanges();

                            paTitlePart.InitialPartId = paTitlePart.Id;
                            break;
                        case ChildModificationJoinType.ScientificDegree:
                            ScientistAcademicRankPart academicRankPart = new ScientistAcademicRankPart
                            {
                                CommitId = chm.Id,
                                State = PartState.Active,
                                Entity = new ScientistAcademicRank()
                                {
                                    OrganizationLotId = organizationLotId,
                                    OrganizationRndType = OrganizationRndType.InRnd,
                                }
                            };

                            chm.ScientistAcademicRankParts.Add(academicRankPart);
                            context.SaveChanges();

                            academicRankPart.InitialPartId = academicRankPart.Id;
                            break;
                    }
                }
            }

            return chm;
        }

        // 1) Kopirajte postoečki commit odnosno podatocite za naučniot
        // 2) Dodadete nov commit za naučniot
        public ScientistCommit StartModification(int lotId)
        {
            // Copies the Active commit into a new modification commit and saves it. Unlike
            // StartModificationWithParent, it adds no organization link.
            ScientistCommit commit =
                new ScientistCommit().GetAggregateRootIncludes(context).SingleOrDefault(e => e.LotId == lotId
                                                              && e.State == CommitState.Active);
            // A missing Active commit is reported as Lot_CommitAlreadyHasModification;
            // SingleOrDefault also throws if several Active commits exist for the lot.
            if (commit == null)
            {
                validator.ThrowErrorMessage(SystemErrorCode.Lot_CommitAlreadyHasModification);
            }

            ScientistCommit chm = lotService.StartModification(lotId, userContext.UserId);
            chm.GroupModificationId = null;

            chm.ScientistBasicPart = SinglePartService.StartModification(commit.ScientistBasicPart);
            chm.ScientistCorrespondencePart = SinglePartService.StartModification(commit.ScientistCorrespondencePart);
            chm.ScientistOtherPart = SinglePartService.StartModification(commit.ScientistOtherPart);
            chm.LanguageSkillParts = PartService.StartModification(commit.LanguageSkillParts);
            chm.PublicationParts = PartService.StartModification(commit.PublicationParts);
            chm.ScientistAcademicRankParts = PartService.StartModification(commit.ScientistAcademicRankParts);
            chm.ScientistAcademicTitleParts = PartService.StartModification(commit.ScientistAcademicTitleParts);
            chm.ScientistHonorableTitleParts = PartService.StartModification(commit.ScientistHonorableTitleParts);

            context.ScientistCommits.Add(chm);
            // One save writes the new commit and all of its copied parts together.
            context.SaveChanges();

            return chm;
        }
        // 1) Ne se kopirani partovi, pa zatoa se brisat
        public ScientistCommit CancelModification(int lotId)
        {
            // lotService supplies the open modification commit, and each of its eight part kinds
            // is cancelled before the commit itself.
            ScientistCommit commit = lotService.GetModificationCommit(lotId);

            SinglePartService.CancelModification<ScientistBasicPart, ScientistBasic>(commit.ScientistBasicPart, context);
            SinglePartService.CancelModification<ScientistCorrespondencePart, ScientistCorrespondence>(commit.ScientistCorrespondencePart, context);
            SinglePartService.CancelModification<ScientistOtherPart, ScientistOther>(commit.ScientistOtherPart, context);
            PartService.CancelModification<LanguageSkillPart, LanguageSkill>(commit.LanguageSkillParts, context);
            PartService.CancelModification<PublicationPart, Publication>(commit.PublicationParts, context);
            PartService.CancelModification<ScientistAcademicRankPart, ScientistAcademicRank>(commit.ScientistAcademicRankParts, context);
            PartService.CancelModification<ScientistAcademicTitlePart, ScientistAcademicTitle>(commit.ScientistAcademicTitleParts, context);
            PartService.CancelModification<ScientistHonorableTitlePart, ScientistHonorableTitle>(commit.ScientistHonorableTitleParts, context);

            // The commit is cancelled after its parts, and the single SaveChanges below writes all
            // of these changes together.
            ScientistCommit chm = lotService.CancelModification(commit);

            context.SaveChanges();
            return chm;
        }


        /// <summary>
        /// Revertira izmena(Intermediate) ili izvršena izmena(StartModificationRevertErase)
        /// </summary>
        public ScientistCommit RevertEraseModification(int lotId, bool intermediate = false, int? userId = null)
        {
            // Single() needs exactly one commit in WaitingForDecision for the lot; none or several
            // throw.
            ScientistCommit commit = new ScientistCommit().GetAggregateRootIncludes(context).Single(e => e.LotId == lotId && e.State == CommitState.WaitingForDecision);
            ScientistCommit chm;

            // With intermediate true, StartModificationRevertErase is used and needs userId; a
            // null userId throws InvalidOperationException at userId.Value. Otherwise
            // lotService.RevertEraseModification works from the lot id alone.
            if (intermediate)
            {
                chm = lotService.StartModificationRevertErase(lotId, userId.Value);
            }
            else
            {
                chm = lotService.RevertEraseModification(commit.LotId);
            }

            // The parts of the waiting commit are copied onto the returned commit in the same way
            // as in StartModification.
            chm.ScientistBasicPart = SinglePartService.StartModification(commit.ScientistBasicPart);
            chm.ScientistCorrespondencePart = SinglePartService.StartModification(commit.ScientistCorrespondencePart);
            chm.ScientistOtherPart = SinglePartService.StartModification(commit.ScientistOtherPart);
            chm.LanguageSkillParts = PartService.StartModification(commit.LanguageSkillParts);
            chm.PublicationParts = PartService.StartModification(commit.PublicationParts);
            chm.ScientistAcademicRankParts = PartService.StartModification(commit.ScientistAcademicRankParts);
            chm.ScientistAcademicTitleParts = PartService.StartModification(commit.ScientistAcademicTitleParts);
            chm.ScientistHonorableTitleParts = PartService.StartModification(commit.ScientistHonorableTitleParts);

            // Nothing is added to the context or saved in this method.
            return chm;
        }
    }
}
