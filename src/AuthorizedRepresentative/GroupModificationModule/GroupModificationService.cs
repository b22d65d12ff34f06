/*
 * Manages group modifications: numbered draft records that bundle the pending commits of one main
 * lot and, for scientific-organization and financing-organization lots, the commits of related
 * child lots. Create numbers a new draft, AddNewLotToGroupModification starts child commits and
 * stamps them with the group id, GetById and CollectChildModifications build the view model, and
 * CancellAllChanges undoes pending work. FinishModification closes a group by lot type: it
 * finishes each stamped commit through a LotService built on the shared RisDbContext, then moves
 * commits flagged not-for-commit into a fresh draft through TransferModifications. The state these
 * methods share is each commit's GroupModificationId and GroupModificationNotForCommit pair, read
 * and written through the injected context.
 */
using AbInfrastructure.Register;
using LanriZa.ActionWorkflows.Services;
using LanriZa.AuthorizedRepresentative.GroupModificationModule.Models;
using LanriZa.ComplexModule.Models;
using LanriZa.CompetitionModule.Models;
using LanriZa.Ems;
using LanriZa.FinancedOrganizationModule.Models;
using LanriZa.FinancedPersonModule.Models;
using LanriZa.FinancingOrganizationModule.Models;
using LanriZa.Infrastructure.Commits;
using LanriZa.Infrastructure.DomainValidation;
using LanriZa.Infrastructure.OAuth;
using LanriZa.Integrations.EmsIntegration;
using LanriZa.Lots.CompetitionModule;
using LanriZa.Lots.ComplexModule;
using LanriZa.Lots.FinancedOrganizationModule;
using LanriZa.Lots.FinancedPersonModule;
using LanriZa.Lots.FinancingOrganizationModule;
using LanriZa.Lots.OrganizationModule;
using LanriZa.Lots.OrganizationModule.Services;
using LanriZa.Lots.PurposeModule;
using LanriZa.Lots.ProgramModule;
using LanriZa.Lots.ProjectModule;
using LanriZa.Lots.ResultModule;
using LanriZa.Lots.ScientistModule;
using LanriZa.OrganizationModule;
using LanriZa.ProgramModule.Models;
using LanriZa.ProjectModule.Models;
using LanriZa.PurposeModule.Models;
using LanriZa.ResultModule.Models;
using LanriZa.ScientistModule;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using LanriZa.Nomenclatures;
using LanriZa.Lots.OrganizationModule.Models.Parts;

namespace LanriZa.AuthorizedRepresentative.GroupModificationModule
{
    /// <summary>
    /// A group owns no commit list in this code; every method finds a group's members by filtering
    /// each commit table on GroupModificationId. It then picks an action from the commit's State
    /// and from the NotForCommit flag.
    /// </summary>
    public class GroupModificationService
    {       
        /// <summary>
        /// Serves every group, commit and speciality query, and each LotService created inline is
        /// built on it. Changes made here therefore share one change tracker and are written by
        /// this context's SaveChanges calls.
        /// </summary>
        private readonly RisDbContext context;
        /// <summary>
        /// Read only in GetById, to turn the group's UserId into the creator's full name.
        /// </summary>
        private readonly EmsDbContext emsContext;
        private readonly EmsService emsService;
        private readonly OrganizationLotService organizationService;
        private readonly FinancedOrganizationLotService financedOrganizationService;
        private readonly FinancingOrganizationLotService financingOrganizationService;
        private readonly FinancedPersonLotService financedPersonService;
        private readonly ScientistLotService scientistService;
        private readonly ProjectLotService projectService;
        private readonly ResultLotService resultService;
        private readonly PurposeLotService purposeService;
        private readonly ProgramLotService programService;
        private readonly CompetitionLotService competitionService;
        private readonly ComplexLotService complexService;
        /// <summary>
        /// Supplies the current user's id, which is stamped as group creator, commit user,
        /// administrator and note author.
        /// </summary>
        private readonly UserContext userContext;
        /// <summary>
        /// Used by AddNewLotToGroupModification to report a lot that already has a commit in the
        /// same group.
        /// </summary>
        private readonly DomainValidator validator;
        private readonly ActionWorkflowService actionWorkflowService;
        /// <summary>
        /// Called after each finished sub-organization commit in FinishScientificOrganization, with
        /// that commit's lot id and the shared context.
        /// </summary>
        private readonly OrganizationLotRasService organizationLotRasService;

        public GroupModificationService(RisDbContext context,
            EmsDbContext emsContext,
            EmsService emsService,
            OrganizationLotService organizationService,
            FinancedOrganizationLotService financedOrganizationService,
            FinancingOrganizationLotService financingOrganizationService,
            FinancedPersonLotService financedPersonService,
            ScientistLotService scientistService,
            ProjectLotService projectService,
            ResultLotService resultService,
            PurposeLotService purposeService,
            ProgramLotService programService,
            CompetitionLotService competitionService,
            ComplexLotService complexService,
            UserContext userContext,
            DomainValidator validator,
            ActionWorkflowService actionWorkflowService,
            OrganizationLotRasService organizationLotRasService)
        {
            this.context = context;
            this.emsContext = emsContext;
            this.emsService = emsService;
            this.organizationService = organizationService;
            this.financedOrganizationService = financedOrganizationService;
            this.financingOrganizationService = financingOrganizationService;
            this.financedPersonService = financedPersonService;
            this.scientistService = scientistService;
            this.projectService = projectService;
            this.resultService = resultService;
            this.purposeService = purposeService;
            this.programService = programService;
            this.competitionService = competitionService;
            this.complexService = complexService;
            this.userContext = userContext;
            this.validator = validator;
            this.actionWorkflowService = actionWorkflowService;
            this.organizationLotRasService = organizationLotRasService;
        }

        /// <summary>
        /// Builds a new Draft group for the lot named in the request and stamps it with the current
        /// user. The entity is only returned, not added to the context, so the caller must add and
        /// save it before the group has an Id.
        /// </summary>
        public GroupModification Create(LotDto model)
        {
            var result = new GroupModification
            {
                LotType = model.Type,
                UserId = userContext.UserId,
                InitialDate = DateTime.Now,
                State = GroupModificationState.Draft,
                LotId = model.LotId,
            };
            // The number is one above the highest Number stored so far, or 1 when the table is
            // empty. For example, if the highest existing number is 41, the new draft gets 42.
            // Groups added but not yet saved are not seen by this query.
            var max = context.GroupModifications.OrderByDescending(e => e.Number).FirstOrDefault();
            result.Number = max == null ? 1 : max.Number + 1;

            return result;
        }

        /// <summary>
        /// Reports whether a group may be deleted. Deletion is allowed only when the group lists no
        /// child modifications and no commit of its main lot type refers to it.
        /// </summary>
        public bool CanDeleteGroupModification(GroupModificationDto groupModification)
        {
            // Any child modification blocks deletion, whatever its commit state.
            if (groupModification.ChildModifications.Count() > 0)
                return false;

            // For the six main lot types, the group is deletable only while no commit in that
            // type's table carries this group's id. Every other lot type falls to the default and
            // is never deletable.
            switch (groupModification.LotType)
            {
                case LotType.ScientificOrganization:
                    return !context.OrganizationCommits.Any(e => e.GroupModificationId == groupModification.Id);
                case LotType.Complex:
                    return !context.ComplexCommits.Any(e => e.GroupModificationId == groupModification.Id);
                case LotType.Scientist:
                    return !context.ScientistCommits.Any(e => e.GroupModificationId == groupModification.Id);
                case LotType.FinancedOrganization:
                    return !context.FinancedOrganizationCommits.Any(e => e.GroupModificationId == groupModification.Id);
                case LotType.FinancedPerson:
                    return !context.FinancedPersonCommits.Any(e => e.GroupModificationId == groupModification.Id);
                case LotType.FinancingOrganization:
                    return !context.FinancingOrganizationCommits.Any(e => e.GroupModificationId == groupModification.Id);
                default:
                    return false;
            }
        }

        /// <summary>
        /// Undoes the pending work of a group. First the main lot's open modification is cancelled,
        /// and only when this group owns it. Then each child entry is handled by its commit state.
        /// The group record itself is not touched here.
        /// </summary>
        public void CancellAllChanges(GroupModificationDto groupModification)
        {
            // Only the three scheduled states mean an open modification exists on the main lot.
            // Initial or committed states skip the cancel step for it.
            if (groupModification.CommitState == CommitState.ScheduledForModification || groupModification.CommitState == CommitState.ScheduledForModificationLimited || groupModification.CommitState == CommitState.ScheduledModificationLegalEntityGroup)
            {
                // The main lot is cancelled only when BaseLotGroupModificationId is empty or
                // equals this group's Id, that is, when the lot's latest commit belongs to this
                // group. Example: group 7 on a lot whose latest commit carries group 5 gives 5 ≠
                // 7, so the lot's modification is left alone.
                if(!(groupModification.BaseLotGroupModificationId.HasValue && groupModification.BaseLotGroupModificationId != groupModification.Id))
                {
                    // Only the six main lot types are handled; any other type cancels nothing
                    // here.
                    switch (groupModification.LotType)
                    {
                        case LotType.ScientificOrganization:
                            organizationService.CancelModification(groupModification.LotId);
                            break;
                        case LotType.Complex:
                            complexService.CancelModification(groupModification.LotId);
                            break;
                        case LotType.Scientist:
                            scientistService.CancelModification(groupModification.LotId);
                            break;
                        case LotType.FinancedOrganization:
                            financedOrganizationService.CancelModification(groupModification.LotId);
                            break;
                        case LotType.FinancedPerson:
                            financedPersonService.CancelModification(groupModification.LotId);
                            break;
                        case LotType.FinancingOrganization:
                            financingOrganizationService.CancelModification(groupModification.LotId);
                            break;
                    }
                }
            }
            // Children come from the DTO as built by GetById and CollectChildModifications, not
            // from a fresh query.
            foreach (var item in groupModification.ChildModifications)
            {
                // For a child still in Initial state, the child lot is deleted entirely rather
                // than having a modification cancelled. This covers Scientist, Project, Purpose,
                // Result, Competition and Program children.
                if (item.CommitState == CommitState.Initial)
                {
                    switch (item.LotType)
                    {
                        case LotType.Scientist:                            
                            // The lot's workflow entries are removed first, then the lot and its
                            // commits through a LotService on the shared context. This order keeps
                            // no workflow tied to a deleted lot.
                            actionWorkflowService.DeleteByLotId<LanriZa.ScientistModule.ScientistLot>(item.LotId);
                            new LotService<ScientistModule.ScientistLot, ScientistCommit>(context).Delete(item.LotId);                            
                            break;
                        case LotType.Project:
                            actionWorkflowService.DeleteByLotId<ProjectModule.Models.ProjectLot>(item.LotId);
                            new LotService<ProjectModule.Models.ProjectLot, ProjectCommit>(context).Delete(item.LotId);                            
                            break;
                        case LotType.Purpose:
                            actionWorkflowService.DeleteByLotId<PurposeModule.Models.PurposeLot>(item.LotId);
                            new LotService<PurposeModule.Models.PurposeLot, PurposeCommit>(context).Delete(item.LotId);                            
                            break;
                        case LotType.Result:
                            actionWorkflowService.DeleteByLotId<ResultModule.Models.ResultLot>(item.LotId);
                            new LotService<ResultModule.Models.ResultLot, ResultCommit>(context).Delete(item.LotId);                           
                            break;
                        case LotType.Competition:
                            actionWorkflowService.DeleteByLotId<CompetitionModule.Models.CompetitionLot>(item.LotId);
                            new LotService<CompetitionModule.Models.CompetitionLot, CompetitionCommit>(context).Delete(item.LotId);                            
                            break;
                        case LotType.Program:
                            actionWorkflowService.DeleteByLotId<ProgramModule.Models.ProgramLot>(item.LotId);
                            new LotService<ProgramModule.Models.ProgramLot, ProgramCommit>(context).Delete(item.LotId);                           
                            break;
                    }
                }
                else if (item.CommitState == CommitState.ScheduledForModification || item.CommitState == CommitState.ScheduledForModificationLimited || item.CommitState == CommitState.ScheduledModificationLegalEntityGroup)
                    switch (item.LotType)
                    {
                        case LotType.Scientist:
                            scientistService.CancelModification(item.LotId);
                            break;
                        case LotType.Project:
                            projectService.CancelModification(item.LotId);
                            break;
                        case LotType.Purpose:
                            purposeService.CancelModification(item.LotId);
                            break;
                        case LotType.Result:
                            resultService.CancelModification(item.LotId);
                            break;
                        case LotType.Competition:
                            competitionService.CancelModification(item.LotId);
                            break;
                        case LotType.Program:
                            programService.CancelModification(item.LotId);
                            break;
                    }
            }
        }

        /// <summary>
        /// Loads one group with its notes and flattens it into a GroupModificationDto. The header
        /// fields come from one chosen commit of the main lot, and the child list from
        /// CollectChildModifications.
        /// </summary>
        public GroupModificationDto GetById(int groupModificationId)
        {
            // Single throws when no group has this id. Notes are loaded eagerly because they are
            // mapped below.
            var groupModification = context.Set<GroupModification>().Include(e => e.Notes).Single(e => e.Id == groupModificationId);
            // Holds the chosen commit's values. For lot types not listed in the switch it stays at
            // its defaults, so the DTO gets an empty name and default commit id and state.
            CommitIntermediate commit = new CommitIntermediate();
            switch (groupModification.LotType)
            {
                case LotType.Complex:
                    // For complexes, the newest commit (highest Id) stamped with this group is
                    // used. When the group has none, the newest commit of the lot is used,
                    // whichever group it belongs to. The doubled semicolon is an empty statement.
                    var compCommit = new ComplexCommit().GetAggregateRootIncludes(context).OrderByDescending(e => e.Id).FirstOrDefault(e => e.GroupModificationId == groupModification.Id); ;
                    if (compCommit == null)                    
                        compCommit = new ComplexCommit().GetAggregateRootIncludes(context).OrderByDescending(e => e.Id).FirstOrDefault(e => e.LotId == groupModification.LotId);
                    // BaseLotGroupModificationId is the group that owns the chosen commit.
                    // CancellAllChanges compares it with the group's own Id to decide whether the
                    // main lot is this group's to cancel.
                    commit.BaseLotGroupModificationId = compCommit.GroupModificationId;
                    commit.CommitId = compCommit.Id;
                    commit.Name = compCommit.Lot.Number + " - " + compCommit.ComplexBasicPart.Entity.Name;
                    commit.CommitState = compCommit.State;
                    commit.MarkedNotForCommit = compCommit.GroupModificationNotForCommit ?? false;

                    break;
                case LotType.ScientificOrganization:
                    // The organization commit table also holds sub-organization commits of the
                    // same group, and new ones start as Initial. So the lookup skips Initial
                    // commits and then checks that the hit belongs to the group's own lot.
                    var orgCommit = new OrganizationCommit().GetAggregateRootIncludes(context).OrderByDescending(e => e.Id).FirstOrDefault(e => e.GroupModificationId == groupModification.Id && e.State != CommitState.Initial);

                    // When nothing qualifies, or the hit is a sub-organization's commit, the
                    // newest commit of the group's own lot is taken instead.
                    if (orgCommit == null || groupModification.LotId != orgCommit.LotId)
                        orgCommit = new OrganizationCommit().GetAggregateRootIncludes(context).OrderByDescending(e => e.Id).FirstOrDefault(e => e.LotId == groupModification.LotId);
                    commit.BaseLotGroupModificationId = orgCommit.GroupModificationId;
                    commit.CommitId = orgCommit.Id;
                    commit.Name = orgCommit.Lot.Number + " - " + orgCommit.OrganizationBasicPart.Entity.Name;
                    commit.CommitState = orgCommit.State;
                    commit.MarkedNotForCommit = orgCommit.GroupModificationNotForCommit ?? false;
                    break;
                case LotType.FinancedOrganization:
                    // Financed organizations, financed persons, financing organizations and
                    // scientists always use the lot's newest commit, regardless of which group
                    // stamped it.
                    var foCommit = new FinancedOrganizationCommit().GetAggregateRootIncludes(context).OrderByDescending(e => e.Id).FirstOrDefault(e => e.LotId == groupModification.LotId);
                    commit.BaseLotGroupModificationId = foCommit.GroupModificationId;
                    commit.CommitId = foCommit.Id;
                    commit.Name = foCommit.Lot.Number + " - " + foCommit.FinancedOrganizationBasicPart.Entity.Name;
                    commit.CommitState = foCommit.State;
                    commit.MarkedNotForCommit = foCommit.GroupModificationNotForCommit ?? false;

                    break;
                case LotType.FinancedPerson:
                    var fpCommit = new FinancedPersonCommit().GetAggregateRootIncludes(context).OrderByDescending(e => e.Id).FirstOrDefault(e => e.LotId == groupModification.LotId);
                    commit.BaseLotGroupModificationId = fpCommit.GroupModificationId;
                    commit.CommitId = fpCommit.Id;
                    commit.Name = fpCommit.Lot.Number + " - " + fpCommit.FinancedPersonBasicPart.Entity.Name;
                    commit.CommitState = fpCommit.State;
                    commit.MarkedNotForCommit = fpCommit.GroupModificationNotForCommit ?? false;

                    break;
                case LotType.FinancingOrganization:
                    var fingCommit = new FinancingOrganizationCommit().GetAggregateRootIncludes(context).OrderByDescending(e => e.Id).FirstOrDefault(e => e.LotId == groupModification.LotId);
                    commit.BaseLotGroupModificationId = fingCommit.GroupModificationId;
                    commit.CommitId = fingCommit.Id;
                    commit.Name = fingCommit.Lot.Number + " - " + fingCommit.FinancingOrganizationBasicPart.Entity.Name;
                    commit.CommitState = fingCommit.State;
                    commit.MarkedNotForCommit = fingCommit.GroupModificationNotForCommit ?? false;

                    break;
                case LotType.Scientist:
                    var sciCommit = new ScientistCommit().GetAggregateRootIncludes(context).OrderByDescending(e => e.Id).FirstOrDefault(e => e.LotId == groupModification.LotId);
                    commit.BaseLotGroupModificationId = sciCommit.GroupModificationId;
                    commit.CommitId = sciCommit.Id;
                    commit.Name = sciCommit.Lot.Number + " - " + sciCommit.ScientistBasicPart.Entity.Name;
                    commit.CommitState = sciCommit.State;
                    commit.MarkedNotForCommit = sciCommit.GroupModificationNotForCommit ?? false;

                    break;
            }

            // Merges the group's own columns with the values taken from the chosen commit.
            var result = new GroupModificationDto
            {

                Id = groupModification.Id,
                LotId = groupModification.LotId,
                CommitId = commit.CommitId,
                CommitState = commit.CommitState,
                Number = groupModification.Number,
                InitialDate = groupModification.InitialDate,
                LotType = groupModification.LotType,
                State = groupModification.State,
                Name = commit.Name,
                BaseLotGroupModificationId = commit.BaseLotGroupModificationId,
                UserCreatedName = emsContext.Users.Single(e => e.Id == groupModification.UserId).Fullname,
                ChildModifications = CollectChildModifications(groupModification),
                Notes = groupModification.Notes.OrderByDescending(e => e.Id).Select(e => e.GetDto(this.emsService)).ToList(),
                MarkedNotForCommit = commit.MarkedNotForCommit
            };

            return result;
        }
        /// <summary>
        /// Closes a group: marks it Finished with the current time and administrator, then runs the
        /// lot-type helper that finishes its commits.
        /// </summary>
        public void FinishModification(GroupFinishModificationDto model, RisDbContext context)
        {
            // The group is loaded and changed through the context passed in. The Finish helpers
            // below query and call SaveChanges on the injected field context.
            var gm = context.GroupModifications.Single(e => e.Id == model.Id);
            // The state is set before the helper runs, so the group already reads as Finished
            // while its commits are processed.
            gm.State = GroupModificationState.Finished;
            gm.FinishDate = DateTime.Now;
            gm.AdministratedByUserId = this.userContext.UserId;

            // Only the six main lot types have a helper. For any other type, only the header
            // fields above are changed and nothing is saved in this method.
            switch (gm.LotType)
            {
                case LotType.ScientificOrganization:
                    FinishScientificOrganization(model, gm);
                    break;
                case LotType.Complex:
                    FinishComplex(model, gm);
                    break;
                case LotType.FinancedPerson:
                    FinishFinancedPerson(model, gm);
                    break;
                case LotType.FinancedOrganization:
                    FinishFinancedOrganization(model, gm);
                    break;
                case LotType.FinancingOrganization:
                    FinishFinancingOrganization(model, gm);
                    break;
                case LotType.Scientist:
                    FinishScientist(model, gm);
                    break;
            }

        }

        /// <summary>
        /// Finishes an organization group. It covers the main organization commit, the
        /// sub-organization commits in the group, and the scientist, project, result and purpose
        /// commits stamped with it. Each commit flagged not-for-commit is gathered for transfer to
        /// a new draft.
        /// </summary>
        private void FinishScientificOrganization(GroupFinishModificationDto model, GroupModification gm)
        {
            var notForCommit = new List<IGroupModifiable>();


            // The main commit is the group's organization commit in one of the three scheduled
            // states. SingleOrDefault throws if more than one matches, so a group may hold at most
            // one such commit.
            var orgComit = context.OrganizationCommits.SingleOrDefault(e => e.GroupModificationId == gm.Id && (e.State == CommitState.ScheduledForModification || e.State == CommitState.ScheduledModificationLegalEntityGroup || e.State == CommitState.ScheduledForModificationLimited));
            // 0 stands for no main commit, so the next filter's Id check then excludes nothing.
            var orgComitId = orgComit != null ? orgComit.Id : 0;
            // Sub-organization commits are the other organization commits of the group that are
            // not flagged. They are taken in Initial, LegalEntityGroup or Limited state. A null
            // flag counts as not flagged, through the ?? false.
            var orgChildRegModCommits = context.OrganizationCommits.Where(e => e.GroupModificationId == gm.Id && e.Id != orgComitId && (e.GroupModificationNotForCommit ?? false) == false && (e.State == CommitState.Initial || e.State == CommitState.ScheduledModificationLegalEntityGroup || e.State == CommitState.ScheduledForModificationLimited)).ToList();
            // Child commits of the four types are taken when unflagged and in Initial or any of
            // the three scheduled states.
            var sciCommits = context.ScientistCommits.Where(e => e.GroupModificationId == gm.Id && (e.GroupModificationNotForCommit ?? false) == false && (e.State == CommitState.ScheduledForModification || e.State == CommitState.ScheduledModificationLegalEntityGroup || e.State == CommitState.Initial || e.State == CommitState.ScheduledForModificationLimited)).ToList();
            var prjCommits = context.ProjectCommits.Where(e => e.GroupModificationId == gm.Id && (e.GroupModificationNotForCommit ?? false) == false && (e.State == CommitState.ScheduledForModification || e.State == CommitState.ScheduledModificationLegalEntityGroup || e.State == CommitState.Initial || e.State == CommitState.ScheduledForModificationLimited)).ToList();
            var resCommits = context.ResultCommits.Where(e => e.GroupModificationId == gm.Id && (e.GroupModificationNotForCommit ?? false) == false && (e.State == CommitState.ScheduledForModification || e.State == CommitState.ScheduledModificationLegalEntityGroup || e.State == CommitState.Initial || e.State == CommitState.ScheduledForModificationLimited)).ToList();
            var prpCommits = context.PurposeCommits.Where(e => e.GroupModificationId == gm.Id && (e.GroupModificationNotForCommit ?? false) == false && (e.State == CommitState.ScheduledForModification || e.State == CommitState.ScheduledModificationLegalEntityGroup || e.State == CommitState.Initial || e.State == CommitState.ScheduledForModificationLimited)).ToList();

            // The flagged counterparts are collected for transfer. The == true test leaves out
            // null flags, so each commit falls in exactly one of the two sets.
            notForCommit.AddRange(context.ScientistCommits.Where(e => e.GroupModificationId == gm.Id && e.GroupModificationNotForCommit == true && (e.State == CommitState.ScheduledForModification || e.State == CommitState.ScheduledModificationLegalEntityGroup || e.State == CommitState.Initial || e.State == CommitState.ScheduledForModificationLimited)).ToList());
            notForCommit.AddRange(context.ProjectCommits.Where(e => e.GroupModificationId == gm.Id && e.GroupModificationNotForCommit == true && (e.State == CommitState.ScheduledForModification || e.State == CommitState.ScheduledModificationLegalEntityGroup || e.State == CommitState.Initial || e.State == CommitState.ScheduledForModificationLimited)).ToList());
            notForCommit.AddRange(context.ResultCommits.Where(e => e.GroupModificationId == gm.Id && e.GroupModificationNotForCommit == true && (e.State == CommitState.ScheduledForModification || e.State == CommitState.ScheduledModificationLegalEntityGroup || e.State == CommitState.Initial || e.State == CommitState.ScheduledForModificationLimited)).ToList());
            notForCommit.AddRange(context.PurposeCommits.Where(e => e.GroupModificationId == gm.Id && e.GroupModificationNotForCommit == true && (e.State == CommitState.ScheduledForModification || e.State == CommitState.ScheduledModificationLegalEntityGroup || e.State == CommitState.Initial || e.State == CommitState.ScheduledForModificationLimited)).ToList());
            notForCommit.AddRange(context.OrganizationCommits.Where(e => e.GroupModificationId == gm.Id && e.GroupModificationNotForCommit == true && (e.State == CommitState.Initial || e.State == CommitState.ScheduledModificationLegalEntityGroup || e.State == CommitState.ScheduledForModificationLimited)).ToList());

            // A flagged main commit is not finished here; it moves to the new draft with the
            // others.
            if (orgComit != null)
                if (orgComit.GroupModificationNotForCommit.GetValueOrDefault())
                    notForCommit.Add(orgComit);

            if (orgComit != null && !orgComit.GroupModificationNotForCommit.GetValueOrDefault())
            {
                // The commit date and user are set on the pending commit before the LotService
                // call, which may return a different commit object.
                orgComit.CommitDate = model.CommitDate;
                orgComit.CommitUserId = this.userContext.UserId;

                var result = new OrganizationCommit();
                // The state picks the finishing path. ScheduledForModificationLimited uses
                // FinishModificationErase, ScheduledModificationLegalEntityGroup uses
                // FinishModificationRevertErase, and any other state uses the plain
                // FinishModification.
                if (orgComit.State == CommitState.ScheduledForModificationLimited)
                {
                    result = new LotService<OrganizationModule.OrganizationLot, OrganizationCommit>(context).FinishModificationErase(orgComit);
                }
                else if (orgComit.State == CommitState.ScheduledModificationLegalEntityGroup)
                {
                    result = new LotService<OrganizationModule.OrganizationLot, OrganizationCommit>(context).FinishModificationRevertErase(orgComit);
                }
                else
                {
                    result = new LotService<OrganizationModule.OrganizationLot, OrganizationCommit>(context).FinishModification(orgComit);

                    // Only the plain finish of the main organization commit assigns codes to its
                    // unverified specialities. The erase paths skip this step.
                    SetCodeMon(result);
                }

                // The reason from the request is written onto the commit returned by the
                // LotService, not onto the input commit.
                result.CommitModificationReasonId = model.CommitModificationReasonId;
                result.Reason = model.Reason;

            }
            // One LotService per type is shared across its loop, since each is built only from the
            // context. The same three-way state dispatch is applied to every scientist commit.
            var scientistsCommitService = new LotService<ScientistModule.ScientistLot, ScientistCommit>(context);
            foreach (var commit in sciCommits)
            {
                commit.CommitDate = model.CommitDate;
                commit.CommitUserId = this.userContext.UserId;
                ScientistCommit result;
                if (commit.State == CommitState.ScheduledForModificationLimited)
                {
                    result = scientistsCommitService.FinishModificationErase(commit);
                }
                else if (commit.State == CommitState.ScheduledModificationLegalEntityGroup)
                {
                    result = scientistsCommitService.FinishModificationRevertErase(commit);
                }
                else
                {
                    result = scientistsCommitService.FinishModification(commit);
                }
                result.CommitModificationReasonId = model.CommitModificationReasonId;
                result.Reason = model.Reason;
            }
            var projectCommitService = new LotService<ProjectModule.Models.ProjectLot, ProjectCommit>(context);
            foreach (var commit in prjCommits)
            {
                commit.CommitDate = model.CommitDate;
                commit.CommitUserId = this.userContext.UserId;
                ProjectCommit result;
                if (commit.State == CommitState.ScheduledForModificationLimited)
                {
                    result = projectCommitService.FinishModificationErase(commit);
                }
                else if (commit.State == CommitState.ScheduledModificationLegalEntityGroup)
                {
                    result = projectCommitService.FinishModificationRevertErase(commit);
                }
                else
                {
                    result = projectCommitService.FinishModification(commit);
                }
                result.CommitModificationReasonId = model.CommitModificationReasonId;
                result.Reason = model.Reason;
            }
            var resultCommitService = new LotService<ResultModule.Models.ResultLot, ResultCommit>(context);
            foreach (var commit in resCommits)
            {
                commit.CommitDate = model.CommitDate;
                commit.CommitUserId = this.userContext.UserId;
                ResultCommit result;
                if (commit.State == CommitState.ScheduledForModificationLimited)
                {
                    result = resultCommitService.FinishModificationErase(commit);
                }
                else if (commit.State == CommitState.ScheduledModificationLegalEntityGroup)
                {
                    result = resultCommitService.FinishModificationRevertErase(commit);
                }
                else
                {
                    result = resultCommitService.FinishModification(commit);
                }
                result.CommitModificationReasonId = model.CommitModificationReasonId;
                result.Reason = model.Reason;
            }
            var purposeCommitService = new LotService<PurposeModule.Models.PurposeLot, PurposeCommit>(context);
            foreach (var commit in prpCommits)
            {
                commit.CommitDate = model.CommitDate;
                commit.CommitUserId = this.userContext.UserId;
                PurposeCommit result;
                if (commit.State == CommitState.ScheduledForModificationLimited)
                {
                    result = purposeCommitService.FinishModificationErase(commit);
                }
                else if (commit.State == CommitState.ScheduledModificationLegalEntityGroup)
                {
                    result = purposeCommitService.FinishModificationRevertErase(commit);
                }
                else
                {
                    result = purposeCommitService.FinishModification(commit);
                }
                result.CommitModificationReasonId = model.CommitModificationReasonId;
                result.Reason = model.Reason;
            }


            // Sub-organization commits go through the same dispatch, with two extra steps per
            // item.
            var organizationCommitService = new LotService<OrganizationModule.OrganizationLot, OrganizationCommit>(context);
            foreach (var commit in orgChildRegModCommits)
            {
                commit.CommitDate = model.CommitDate;
                commit.CommitUserId = this.userContext.UserId;
                OrganizationCommit result;
                if (commit.State == CommitState.ScheduledForModificationLimited)
                {
                    result = organizationCommitService.FinishModificationErase(commit);
                }
                else if (commit.State == CommitState.ScheduledModificationLegalEntityGroup)
                {
                    result = organizationCommitService.FinishModificationRevertErase(commit);
                }
                else
                {
                    result = organizationCommitService.FinishModification(commit);
                }
                result.CommitModificationReasonId = model.CommitModificationReasonId;
                result.Reason = model.Reason;
                // Each finished sub-organization commit is saved before UpdateRasInstitution runs
                // for its lot. That call then sees the commit in the database.
                context.SaveChanges();
                this.organizationLotRasService.UpdateRasInstitution(result.LotId, context);
            }
            // Saves every other finished commit, then moves the flagged ones to a new draft.
            // TransferModifications also saves when it creates that draft.
            context.SaveChanges();
            this.TransferModifications(gm, notForCommit, model.NotForCommitNote);
        }

        /// <summary>
        /// Finishes a complex group. Only the single scheduled complex commit of the group is
        /// involved, and no child lots are read.
        /// </summary>
        private void FinishComplex(GroupFinishModificationDto model, GroupModification gm)
        {
            var notForCommit = new List<IGroupModifiable>();

            // SingleOrDefault throws if the group has more than one scheduled complex commit. When
            // there is none, only the save and the empty transfer run.
            var commit = context.ComplexCommits.SingleOrDefault(e => e.GroupModificationId == gm.Id && (e.State == CommitState.ScheduledForModification || e.State == CommitState.ScheduledModificationLegalEntityGroup || e.State == CommitState.ScheduledForModificationLimited));

            // A flagged commit is not finished; it is handed to TransferModifications instead.
            if (commit != null)
                if (commit.GroupModificationNotForCommit.GetValueOrDefault())
                    notForCommit.Add(commit);

            if (commit != null && !commit.GroupModificationNotForCommit.GetValueOrDefault())
            {
                commit.CommitUserId = this.userContext.UserId;
                commit.CommitDate = model.CommitDate;

                // This placeholder is always replaced by one of the three LotService results
                // below.
                var result = new ComplexCommit();
                if (commit.State == CommitState.ScheduledForModificationLimited)
                {
                    result = new LotService<ComplexModule.Models.ComplexLot, ComplexCommit>(context).FinishModificationErase(commit);
                }
                else if (commit.State == CommitState.ScheduledModificationLegalEntityGroup)
                {
                    result = new LotService<ComplexModule.Models.ComplexLot, ComplexCommit>(context).FinishModificationRevertErase(commit);
                }
                else
                {
                    result = new LotService<ComplexModule.Models.ComplexLot, ComplexCommit>(context).FinishModification(commit);

                }
                result.CommitModificationReasonId = model.CommitModificationReasonId;
                result.Reason = model.Reason;

            }

            // The save happens before the transfer, so the finished commit and the group's new
            // state are stored even when nothing is transferred.
            context.SaveChanges();
            //Transfer changes that are not for commit to new GM
            this.TransferModifications(gm, notForCommit, model.NotForCommitNote);
        }

        /// <summary>
        /// Finishes a financed-person group with the same single-commit pattern as FinishComplex.
        /// </summary>
        private void FinishFinancedPerson(GroupFinishModificationDto model, GroupModification gm)
        {
            var notForCommit = new List<IGroupModifiable>();

            // At most one scheduled financed-person commit may carry the group id, or
            // SingleOrDefault throws.
            var commit = context.FinancedPersonCommits.SingleOrDefault(e => e.GroupModificationId == gm.Id && (e.State == CommitState.ScheduledForModification || e.State == CommitState.ScheduledModificationLegalEntityGroup || e.State == CommitState.ScheduledForModificationLimited));

            if (commit != null)
                if (commit.GroupModificationNotForCommit.GetValueOrDefault())
                    notForCommit.Add(commit);

            if (commit != null && !commit.GroupModificationNotForCommit.GetValueOrDefault())
            {
                commit.CommitUserId = this.userContext.UserId;
                commit.CommitDate = model.CommitDate;

                var result = new FinancedPersonCommit();
                if (commit.State == CommitState.ScheduledForModificationLimited)
                {
                    result = new LotService<FinancedPersonModule.Models.FinancedPersonLot, FinancedPersonCommit>(context).FinishModificationErase(commit);
                }
                else if (commit.State == CommitState.ScheduledModificationLegalEntityGroup)
                {
                    result = new LotService<FinancedPersonModule.Models.FinancedPersonLot, FinancedPersonCommit>(context).FinishModificationRevertErase(commit);
                }
                else
                {
                    result = new LotService<FinancedPersonModule.Models.FinancedPersonLot, FinancedPersonCommit>(context).FinishModification(commit);

                }
                result.CommitModificationReasonId = model.CommitModificationReasonId;
                result.Reason = model.Reason;

            }

            context.SaveChanges();

            //Transfer changes that are not for commit to new GM
            this.TransferModifications(gm, notForCommit, model.NotForCommitNote);
        }

        /// <summary>
        /// Finishes a financed-organization group with the same single-commit pattern as
        /// FinishComplex.
        /// </summary>
        private void FinishFinancedOrganization(GroupFinishModificationDto model, GroupModification gm)
        {
            var notForCommit = new List<IGroupModifiable>();

            // At most one scheduled financed-organization commit may carry the group id, or
            // SingleOrDefault throws.
            var commit = context.FinancedOrganizationCommits.SingleOrDefault(e => e.GroupModificationId == gm.Id && (e.State == CommitState.ScheduledForModification || e.State == CommitState.ScheduledModificationLegalEntityGroup || e.State == CommitState.ScheduledForModificationLimited));

            if (commit != null)
                if (commit.GroupModificationNotForCommit.GetValueOrDefault())
                    notForCommit.Add(commit);

            if (commit != null && !commit.GroupModificationNotForCommit.GetValueOrDefault())
            {
                commit.CommitUserId = this.userContext.UserId;
                commit.CommitDate = model.CommitDate;

                var result = new FinancedOrganizationCommit();
                if (commit.State == CommitState.ScheduledForModificationLimited)
                {
                    result = new LotService<FinancedOrganizationModule.Models.FinancedOrganizationLot, FinancedOrganizationCommit>(context).FinishModificationErase(commit);
                }
                else if (commit.State == CommitState.ScheduledModificationLegalEntityGroup)
                {
                    result = new LotService<FinancedOrganizationModule.Models.FinancedOrganizationLot, FinancedOrganizationCommit>(context).FinishModificationRevertErase(commit);
                }
                else
                {
                    result = new LotService<FinancedOrganizationModule.Models.FinancedOrganizationLot, FinancedOrganizationCommit>(context).FinishModification(commit);
                }
                result.CommitModificationReasonId = model.CommitModificationReasonId;
                result.Reason = model.Reason;

            }

            context.SaveChanges();
            //Transfer changes that are not for commit to new GM
            this.TransferModifications(gm, notForCommit, model.NotForCommitNote);
        }

        /// <summary>
        /// Finishes a financing-organization group. It covers the main commit plus the competition
        /// and program child commits stamped with the group, and splits each set by the
        /// NotForCommit flag as the organization case does.
        /// </summary>
        private void FinishFinancingOrganization(GroupFinishModificationDto model, GroupModification gm)
        {
            var notForCommit = new List<IGroupModifiable>();

            var commit = context.FinancingOrganizationCommits.SingleOrDefault(e => e.GroupModificationId == gm.Id && (e.State == CommitState.ScheduledForModification || e.State == CommitState.ScheduledModificationLegalEntityGroup || e.State == CommitState.ScheduledForModificationLimited));
            // Competition and program children are taken when unflagged (null counts as unflagged)
            // and in Initial or any of the three scheduled states.
            var compCommits = context.CompetitionCommits.Where(e => e.GroupModificationId == gm.Id && (e.GroupModificationNotForCommit ?? false) == false && (e.State == CommitState.ScheduledForModification || e.State == CommitState.ScheduledModificationLegalEntityGroup || e.State == CommitState.Initial || e.State == CommitState.ScheduledForModificationLimited)).ToList();
            var programCommits = context.ProgramCommits.Where(e => e.GroupModificationId == gm.Id && (e.GroupModificationNotForCommit ?? false) == false && (e.State == CommitState.ScheduledForModification || e.State == CommitState.ScheduledModificationLegalEntityGroup || e.State == CommitState.Initial || e.State == CommitState.ScheduledForModificationLimited)).ToList();


            // Flagged children in the same states are collected for transfer to the new draft.
            notForCommit.AddRange(context.CompetitionCommits.Where(e => e.GroupModificationId == gm.Id && e.GroupModificationNotForCommit == true && (e.State == CommitState.ScheduledForModification || e.State == CommitState.ScheduledModificationLegalEntityGroup || e.State == CommitState.Initial || e.State == CommitState.ScheduledForModificationLimited)).ToList());
            notForCommit.AddRange(context.ProgramCommits.Where(e => e.GroupModificationId == gm.Id && e.GroupModificationNotForCommit == true && (e.State == CommitState.ScheduledForModification || e.State == CommitState.ScheduledModificationLegalEntityGroup || e.State == CommitState.Initial || e.State == CommitState.ScheduledForModificationLimited)).ToList());
            if (commit != null)
                if (commit.GroupModificationNotForCommit.GetValueOrDefault())
                    notForCommit.Add(commit);

            if (commit != null && !commit.GroupModificationNotForCommit.GetValueOrDefault())
            {
                commit.CommitUserId = this.userContext.UserId;
                commit.CommitDate = model.CommitDate;

                var result = new FinancingOrganizationCommit();
                if (commit.State == CommitState.ScheduledForModificationLimited)
                {
                    result = new LotService<FinancingOrganizationModule.Models.FinancingOrganizationLot, FinancingOrganizationCommit>(context).FinishModificationErase(commit);
                }
                else if (commit.State == CommitState.ScheduledModificationLegalEntityGroup)
                {
                    result = new LotService<FinancingOrganizationModule.Models.FinancingOrganizationLot, FinancingOrganizationCommit>(context).FinishModificationRevertErase(commit);
                }
                else
                {
                    result = new LotService<FinancingOrganizationModule.Models.FinancingOrganizationLot, FinancingOrganizationCommit>(context).FinishModification(commit);
                }
                result.CommitModificationReasonId = model.CommitModificationReasonId;
                result.Reason = model.Reason;

            }

            // Each competition and program child gets the same three-way state dispatch and reason
            // stamping as the main commit.
            var competitionCommitService = new LotService<CompetitionModule.Models.CompetitionLot, CompetitionCommit>(context);
            foreach (var commit1 in compCommits)
            {
                commit1.CommitDate = model.CommitDate;
                commit1.CommitUserId = this.userContext.UserId;
                CompetitionCommit result;
                if (commit1.State == CommitState.ScheduledForModificationLimited)
                {
                    result = competitionCommitService.FinishModificationErase(commit1);
                }
                else if (commit1.State == CommitState.ScheduledModificationLegalEntityGroup)
                {
                    result = competitionCommitService.FinishModificationRevertErase(commit1);
                }
                else
                {
                    result = competitionCommitService.FinishModification(commit1);
                }
                result.CommitModificationReasonId = model.CommitModificationReasonId;
                result.Reason = model.Reason;
            }
            var programCommitService = new LotService<ProgramModule.Models.ProgramLot, ProgramCommit>(context);
            foreach (var commit1 in programCommits)
            {
                commit1.CommitDate = model.CommitDate;
                commit1.CommitUserId = this.userContext.UserId;
                ProgramCommit result;
                if (commit1.State == CommitState.ScheduledForModificationLimited)
                {
                    result = programCommitService.FinishModificationErase(commit1);
                }
                else if (commit1.State == CommitState.ScheduledModificationLegalEntityGroup)
                {
                    result = programCommitService.FinishModificationRevertErase(commit1);
                }
                else
                {
                    result = programCommitService.FinishModification(commit1);
                }
                result.CommitModificationReasonId = model.CommitModificationReasonId;
                result.Reason = model.Reason;
            }

            // All finished commits are saved together, then flagged ones are moved.
            context.SaveChanges();
            //Transfer changes that are not for commit to new GM
            this.TransferModifications(gm, notForCommit, model.NotForCommitNote);
        }

        /// <summary>
        /// Finishes a scientist group with the same single-commit pattern as FinishComplex.
        /// Scientist children inside organization groups are finished by
        /// FinishScientificOrganization instead.
        /// </summary>
        private void FinishScientist(GroupFinishModificationDto model, GroupModification gm)
        {
            var notForCommit = new List<IGroupModifiable>();

            // At most one scheduled scientist commit may carry the group id, or SingleOrDefault
            // throws.
            var commit = context.ScientistCommits.SingleOrDefault(e => e.GroupModificationId == gm.Id && (e.State == CommitState.ScheduledForModification || e.State == CommitState.ScheduledModificationLegalEntityGroup || e.State == CommitState.ScheduledForModificationLimited));

            if (commit != null)
                if (commit.GroupModificationNotForCommit.GetValueOrDefault())
                    notForCommit.Add(commit);

            if (commit != null && !commit.GroupModificationNotForCommit.GetValueOrDefault())
            {
                commit.CommitUserId = this.userContext.UserId;
                commit.CommitDate = model.CommitDate;

                var result = new ScientistCommit();
                if (commit.State == CommitState.ScheduledForModificationLimited)
                {
                    result = new LotService<ScientistModule.ScientistLot, ScientistCommit>(context).FinishModificationErase(commit);
                }
                else if (commit.State == CommitState.ScheduledModificationLegalEntityGroup)
                {
                    result = new LotService<ScientistModule.ScientistLot, ScientistCommit>(context).FinishModificationRevertErase(commit);
                }
                else
                {
                    result = new LotService<ScientistModule.ScientistLot, ScientistCommit>(context).FinishModification(commit);

                }
                result.CommitModificationReasonId = model.CommitModificationReasonId;
                result.Reason = model.Reason;

            }

            context.SaveChanges();
            //Transfer changes that are not for commit to new GM
            this.TransferModifications(gm, notForCommit, model.NotForCommitNote);
        }

        /// <summary>
        /// Moves commits that were held back from a finished group into a new Draft group for the
        /// same lot. Each moved commit becomes a normal member there, and the note explaining the
        /// hold-back is attached.
        /// </summary>
        public void TransferModifications(GroupModification old, List<IGroupModifiable> notForCommit, string notForCommitNote)
        {
            // With nothing to move, no new group is created.
            if (notForCommit.Count == 0)
                return;

            // The new draft keeps the old group's creator, lot and lot type, not the current user.
            var newGM = new GroupModification
            {
                LotType = old.LotType,
                UserId = old.UserId,
                InitialDate = DateTime.Now,
                State = GroupModificationState.Draft,
                LotId = old.LotId,
            };
            // Numbered like Create, as the highest stored number plus one. Example: if the
            // finished group is 41 and the highest number is 58, the new draft is 59.
            var max = context.GroupModifications.OrderByDescending(e => e.Number).FirstOrDefault();
            newGM.Number = max == null ? 1 : max.Number + 1;

            // The note's author is the current user, while the group's creator is carried over.
            context.GroupModifications.Add(newGM);
            // The note is attached through the new group's notes, so it is saved with that group.
            newGM.Notes = new List<GroupModificationNote> { new GroupModificationNote { Note = notForCommitNote, UserId = userContext.UserId, DateAdded = DateTime.Now } };

            // Saving here gives the new group its Id, which the loop below writes into each moved
            // commit's foreign key.
            context.SaveChanges();
            // Clearing the flag makes the moved commits count as to-commit when the new group is
            // finished. These two changes are tracked but not saved in this method; they are
            // stored by the next SaveChanges on the context.
            notForCommit.ForEach(e =>
            {
                e.GroupModificationId = newGM.Id;
                e.GroupModificationNotForCommit = false;

            });

        }

        /// <summary>
        /// Lists the child commits of a group for display. Only organization and
        /// financing-organization groups have children; every other lot type returns an empty list.
        /// </summary>
        public IEnumerable<ChildModificationDto> CollectChildModifications(GroupModification gm)
        {
            var result = new List<ChildModificationDto>();
            switch (gm.LotType)
            {
                case LotType.ScientificOrganization:
                    // Organization commits in the group for any lot other than the group's own are
                    // reported as sub-organizations. Each projection runs as a database query when
                    // AddRange enumerates it.
                    result.AddRange(context.OrganizationCommits
                        .Where(e => e.GroupModificationId == gm.Id && e.LotId != gm.LotId)
                        .Select(e => new ChildModificationDto
                        {
                            LotId = e.LotId,
                            CommitId = e.Id,
                            Name = e.Lot.Number + " - " + e.OrganizationBasicPart.Entity.Name,
                            Id = gm.Id,
                            LotType = LotType.ScientificSubOrganization,
                            CommitState = e.State,
                            MarkedNotForCommit = e.GroupModificationNotForCommit ?? false,
                        }));
                    // Project, scientist, result and purpose commits are listed whenever they
                    // carry the group id, in any state. Id is the group's id on every entry, while
                    // CommitId identifies the commit.
                    result.AddRange(context.ProjectCommits
                        .Where(e => e.GroupModificationId == gm.Id)
                        .Select(e => new ChildModificationDto
                        {
                            LotId = e.LotId,
                            CommitId = e.Id,
                            Name = e.Lot.Number + " - " + e.ProjectBasicPart.Entity.Name,
                            Id = gm.Id,
                            LotType = LotType.Project,
                            CommitState = e.State,
                            MarkedNotForCommit = e.GroupModificationNotForCommit ?? false,
                        }));
                    result.AddRange(context.ScientistCommits
                        .Where(e => e.GroupModificationId == gm.Id)
                        .Select(e => new ChildModificationDto
                        {
                            LotId = e.LotId,
                            CommitId = e.Id,
                            Name = e.Lot.Number + " - " + e.ScientistBasicPart.Entity.Name,
                            Id = gm.Id,
                            LotType = LotType.Scientist,
                            CommitState = e.State,
                            MarkedNotForCommit = e.GroupModificationNotForCommit ?? false,
                        }));
                    result.AddRange(context.ResultCommits
                        .Where(e => e.GroupModificationId == gm.Id)
                        .Select(e => new ChildModificationDto
                        {
                            LotId = e.LotId,
                            CommitId = e.Id,
                            Name = e.Lot.Number + " - " + e.ResultBasicPart.Entity.Name,
                            Id = gm.Id,
                            LotType = LotType.Result,
                            CommitState = e.State,
                            MarkedNotForCommit = e.GroupModificationNotForCommit ?? false,
                        }));
                    result.AddRange(context.PurposeCommits
                        .Where(e => e.GroupModificationId == gm.Id)
                        .Select(e => new ChildModificationDto
                        {
                            LotId = e.LotId,
                            CommitId = e.Id,
                            Name = e.Lot.Number + " - " + e.PurposeBasicPart.Entity.Name,
                            Id = gm.Id,
                            LotType = LotType.Purpose,
                            CommitState = e.State,
                            MarkedNotForCommit = e.GroupModificationNotForCommit ?? false,
                        }));
                    break;
                // Financing-organization groups list their competition and program commits.
                case LotType.FinancingOrganization:
                    result.AddRange(context.CompetitionCommits
                        .Where(e => e.GroupModificationId == gm.Id)
                        .Select(e => new ChildModificationDto
                        {
                            LotId = e.LotId,
                            CommitId = e.Id,
                            Name = e.Lot.Number + " - " + e.CompetitionBasicPart.Entity.Name,
                            Id = gm.Id,
                            LotType = LotType.Competition,
                            CommitState = e.State,
                            MarkedNotForCommit = e.GroupModificationNotForCommit ?? false,
                        }));
                    result.AddRange(context.ProgramCommits
                        .Where(e => e.GroupModificationId == gm.Id)
                        .Select(e => new ChildModificationDto
                        {
                            LotId = e.LotId,
                            CommitId = e.Id,
                            Name = e.Lot.Number + " - " + e.ProgramBasicPart.Entity.Name,
                            Id = gm.Id,
                            LotType = LotType.Program,
                            CommitState = e.State,
                            MarkedNotForCommit = e.GroupModificationNotForCommit ?? false,
                        }));
                    break;
            }
            // Entries are grouped by type in the order queried; no sort is applied.
            return result;
        }

        /// <summary>
        /// Adds one child lot to a group by starting a modification on it and stamping the new
        /// commit with the group id. The entry returned has the commit's id, name and state filled
        /// in.
        /// </summary>
        public ChildModificationDto AddNewLotToGroupModification(ChildModificationDto model)
        {
            // For a lot type not handled below, this entry is returned with only LotId, LotType
            // and Id set, and nothing is changed.
            var result = new ChildModificationDto
            {
                LotId = model.LotId,
                LotType = model.LotType,
                Id = model.Id
            };
            switch (model.LotType)
            {
                case LotType.Scientist:
                    // A second commit for the same lot within the same group is refused through
                    // the validator before a modification is started.
                    if(context.ScientistCommits.Any(e=> e.GroupModificationId == model.Id && e.LotId == model.LotId))
                    {
                        this.validator.ThrowErrorMessage(SystemErrorCode.Lot_CommitAlreadyInThisModification);
                    }
                    // Scientists are started with a parent lot and a join type from the request;
                    // every other child type uses plain StartModification.
                    var commit = scientistService.StartModificationWithParent(model.LotId, model.ParentLotId, model.ScientistJoinType);
                    commit.GroupModificationId = model.Id;
                    // The group id is set on the commit the lot service returns, then saved so the
                    // commit has an Id to report.
                    context.SaveChanges();
                    result.CommitId = commit.Id;
                    // The name here is the entity name alone, unlike the "number - name" form used
                    // by CollectChildModifications.
                    result.Name = commit.ScientistBasicPart.Entity.Name;
                    result.CommitState = commit.State;
                    break;
                case LotType.Project:
                    if (context.ProjectCommits.Any(e => e.GroupModificationId == model.Id && e.LotId == model.LotId))
                    {
                        this.validator.ThrowErrorMessage(SystemErrorCode.Lot_CommitAlreadyInThisModification);
                    }
                    var prjcommit = projectService.StartModification(model.LotId);
                    prjcommit.GroupModificationId = model.Id;
                    context.SaveChanges();
                    result.CommitId = prjcommit.Id;
                    result.Name = prjcommit.ProjectBasicPart.Entity.Name;
                    result.CommitState = prjcommit.State;
                    break;
                case LotType.Result:
                    if (context.ResultCommits.Any(e => e.GroupModificationId == model.Id && e.LotId == model.LotId))
                    {
                        this.validator.ThrowErrorMessage(SystemErrorCode.Lot_CommitAlreadyInThisModification);
                    }
                    var rescommit = resultService.StartModification(model.LotId);
                    rescommit.GroupModificationId = model.Id;
                    context.SaveChanges();
                    result.CommitId = rescommit.Id;
                    result.Name = rescommit.ResultBasicPart.Entity.Name;
                    result.CommitState = rescommit.State;
                    break;
                case LotType.Purpose:
                    if (context.PurposeCommits.Any(e => e.GroupModificationId == model.Id && e.LotId == model.LotId))
                    {
                        this.validator.ThrowErrorMessage(SystemErrorCode.Lot_CommitAlreadyInThisModification);
                    }
                    var prcommit = purposeService.StartModification(model.LotId);
                    prcommit.GroupModificationId = model.Id;
                    context.SaveChanges();
                    result.CommitId = prcommit.Id;
                    result.Name = prcommit.PurposeBasicPart.Entity.Name;
                    result.CommitState = prcommit.State;
                    break;
                case LotType.Competition:
                    if (context.CompetitionCommits.Any(e => e.GroupModificationId == model.Id && e.LotId == model.LotId))
                    {
                        this.validator.ThrowErrorMessage(SystemErrorCode.Lot_CommitAlreadyInThisModification);
                    }
                    var cpcommit = competitionService.StartModification(model.LotId);
                    cpcommit.GroupModificationId = model.Id;
                    context.SaveChanges();
                    result.CommitId = cpcommit.Id;
                    result.Name = cpcommit.CompetitionBasicPart.Entity.Name;
                    result.CommitState = cpcommit.State;
                    break;
                case LotType.Program:
                    if (context.ProgramCommits.Any(e => e.GroupModificationId == model.Id && e.LotId == model.LotId))
                    {
                        this.validator.ThrowErrorMessage(SystemErrorCode.Lot_CommitAlreadyInThisModification);
                    }
                    var pcommit = programService.StartModification(model.LotId);
                    pcommit.GroupModificationId = model.Id;
                    context.SaveChanges();
                    result.CommitId = pcommit.Id;
                    result.Name = pcommit.ProgramBasicPart.Entity.Name;
                    result.CommitState = pcommit.State;
                    break;
            }
            return result;
        }

        /// <summary>
        /// Returns one row per commit across the six main lot types. Scientific organizations come
        /// first and complexes last.
        /// </summary>
        public IEnumerable<CommitIntermediate2> GetLotsData(bool actualCommit = false)
        {
            var all = new List<CommitIntermediate2>();

            // With actualCommit true, only commits in ActualCommit or CommitedWithModification
            // state are kept. With false, every commit is kept, so a lot appears once per commit
            // it has.
            all.AddRange(context.OrganizationCommits.Where(e => actualCommit == true ? e.State == CommitState.ActualCommit || e.State == CommitState.CommitedWithModification : true).
                Select(e => new CommitIntermediate2
                {
                    LotId = e.LotId,
                    CommitId = e.Id,
                    LotType = LotType.ScientificOrganization,
                    Name = e.Lot.Number + " - " + e.OrganizationBasicPart.Entity.Name ?? " " + e.OrganizationBasicPart.Entity.Uic ?? ""
                }));

            all.AddRange(context.FinancingOrganizationCommits.Where(e => actualCommit == true ? e.State == CommitState.ActualCommit || e.State == CommitState.CommitedWithModification : true).

                Select(e => new CommitIntermediate2
                {
                    LotId = e.LotId,
                    CommitId = e.Id,
                    LotType = LotType.FinancingOrganization,
                    Name = e.Lot.Number + " - " + e.FinancingOrganizationBasicPart.Entity.Name ?? " " + e.FinancingOrganizationBasicPart.Entity.Uic ?? ""
                }));
            all.AddRange(context.FinancedOrganizationCommits.Where(e => actualCommit == true ? e.State == CommitState.ActualCommit || e.State == CommitState.CommitedWithModification : true).

                Select(e => new CommitIntermediate2
                {
                    LotId = e.LotId,
                    CommitId = e.Id,
                    LotType = LotType.FinancedOrganization,
                    Name = e.Lot.Number + " - " + e.FinancedOrganizationBasicPart.Entity.Name ?? " " + e.FinancedOrganizationBasicPart.Entity.Uic ?? ""
                }));
            all.AddRange(context.FinancedPersonCommits.Where(e => actualCommit == true ? e.State == CommitState.ActualCommit || e.State == CommitState.CommitedWithModification : true).

               Select(e => new CommitIntermediate2
               {
                   LotId = e.LotId,
                   CommitId = e.Id,
                   LotType = LotType.FinancedPerson,
                   Name = e.Lot.Number + " - " + e.FinancedPersonBasicPart.Entity.Name ?? " " + e.FinancedPersonBasicPart.Entity.Uic ?? ""
               }));
            all.AddRange(context.ScientistCommits.Where(e => actualCommit == true ? e.State == CommitState.ActualCommit || e.State == CommitState.CommitedWithModification : true).

              Select(e => new CommitIntermediate2
              {
                  LotId = e.LotId,
                  CommitId = e.Id,
                  LotType = LotType.Scientist,
                  Name = e.Lot.Number + " - " + e.ScientistBasicPart.Entity.Name ?? " " + e.ScientistBasicPart.Entity.Uic ?? ""
              }));

            // Complex rows use only the lot number and entity name, with no Uic part.
            all.AddRange(context.ComplexCommits.Where(e => actualCommit == true ? e.State == CommitState.ActualCommit || e.State == CommitState.CommitedWithModification : true).

            Select(e => new CommitIntermediate2
            {
                LotId = e.LotId,
                CommitId = e.Id,
                LotType = LotType.Complex,
                Name = e.Lot.Number + " - " + e.ComplexBasicPart.Entity.Name ?? ""
            }));
            // Each AddRange runs its query right away, so the list is fully loaded here.
            return all;
        }

        /// <summary>
        /// Gives codes to the unverified specialities on a finished organization commit, then
        /// removes the unverified specialities this group created that no organization speciality
        /// uses any more.
        /// </summary>
        private void SetCodeMon(OrganizationCommit commit)
        {
            // Only parts whose speciality is set, unverified and without a code are handled.
            // ToList fixes the set before the loop changes the specialities.
            foreach (var orgSpeciality in commit.OrganizationSpecialityParts.Where(e => e.Entity.Speciality != null && !e.Entity.Speciality.IsVerified && string.IsNullOrWhiteSpace(e.Entity.Speciality.Code)).Select(e => e.Entity).ToList())
            {
                // The speciality is reread with its research area and qualification, which the
                // code below needs. The reread also picks up a code set by an earlier pass of this
                // loop.
                var specialityToVerify = context.Specialities.Include(e => e.ResearchArea).Include(e => e.EducationalQualification).Single(e => e.Id == orgSpeciality.Speciality.Id);
                // If two parts point to the same new speciality, the first pass verifies and codes
                // it. The second pass then takes the existing code here instead of raising the
                // counter again.
                if (specialityToVerify.IsVerified && !string.IsNullOrWhiteSpace(specialityToVerify.Code))
                {
                    orgSpeciality.CodeMON = specialityToVerify.Code;
                    orgSpeciality.Speciality = specialityToVerify;
                    orgSpeciality.SpecialityId = specialityToVerify.Id;
                    context.SaveChanges();
                }
                else
                {
                    // The counter row shares its Id with the research area, and Single throws if
                    // that row is missing. Incrementing it reserves the next sequence number
                    // within the area.
                    var counter = context.ResearchAreaSpecialityCounters.Single(e => e.Id == specialityToVerify.ResearchArea.Id);
                    counter.Counter += 1;

                    // The last digit encodes the qualification. Both master kinds map to 3, and
                    // any alias not listed keeps the default of 1.
                    int specialityTypeNumber = 1;
                    switch (specialityToVerify.EducationalQualification.Alias)
                    {
                        case "profBachelor":
                            specialityTypeNumber = 1; break;
                        case "bachelor":
                            specialityTypeNumber = 2; break;
                        case "masterSecondary":
                            specialityTypeNumber = 3; break;
                        case "masterHigh":
                            specialityTypeNumber = 3; break;
                        case "doctor":
                            specialityTypeNumber = 4; break;

                    }
                    // The code is the area's CodeNumber, then the counter padded to four digits,
                    // then the qualification digit. Example: CodeNumber 51, counter 12 raised to
                    // 13, bachelor gives "51" + "0013" + "2" = "5100132". A counter above 9999 is
                    // not cut, so the code grows longer.
                    var code = string.Format("{0}{1}{2}",
                        specialityToVerify.ResearchArea.CodeNumber,
                        counter.Counter.ToString().PadLeft(4, '0'),
                        specialityTypeNumber);

                    // The speciality is marked verified with its new code, and the part gets the
                    // same value in CodeMON.
                    specialityToVerify.IsVerified = true;
                    specialityToVerify.Code = code;
                    orgSpeciality.CodeMON = code;
                    // Saving per speciality stores each counter increment before the next code is
                    // built.
                    context.SaveChanges();
                }
            }
            // Cleanup runs only when the commit belongs to a group. It takes the unverified
            // specialities recorded as created by that group.
            if (commit.GroupModificationId != null)
                foreach (var spec in context.Specialities.Where(e => e.CreatedByGroupModificationId == commit.GroupModificationId && !e.IsVerified).ToList())
                {
                    // A speciality is removed only when no organization speciality refers to it,
                    // so specialities still in use are kept even though unverified.
                    if (context.OrganizationSpecialities.Any(e => e.SpecialityId == spec.Id) == false)
                        context.Specialities.Remove(spec);
                }
            // Stores the removals, along with any changes not yet saved.
            context.SaveChanges();
        }
    }
}
