/*
 * Builds export DTOs for one organization, the scientists attached to it, and the projects that
 * name it, each located from an organization lot number through a caller-supplied RisDbContext.
 * Each method first loads the matching commits with their parts and lookup data eager-loaded. It
 * then resolves referenced organization, program or competition lots into their actual commits
 * through CustomLogicService.GetActualCommit and assigns them onto the loaded entities. Only after
 * that are single parts and part collections handed to ApplicationExportPartsService, together
 * with the target DTO type, the part type and the part state. The injected parts service is the
 * only state held; the context is owned by the caller and passed to every call.
 */
using AbInfrastructure.EntityData.Models;
using AbInfrastructure.Register;
using LanriZa.Lots.OrganizationModule.Models.Parts;
using LanriZa.Lots.ProjectModule.Dtos;
using LanriZa.Nomenclatures.Models;
using LanriZa.OrganizationModule;
using LanriZa.OrganizationModule.Models;
using LanriZa.ProjectModule.Models;
using LanriZa.Lots.ScientistModule.Models;
using LanriZa.ScientistModule.Models;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Linq.Expressions;
using LanriZa.ScientistModule;
using LanriZa.Services;
using LanriZa.CompetitionModule.Models;

namespace LanriZa.Application.Services
{
    /// <summary>
    /// Stateless apart from the injected parts service, so one instance can serve calls on
    /// different contexts as long as each call gets its own consistent context.
    /// </summary>
    public class ApplicationExportService
    {
        /// <summary>
        /// Does the per-part mapping: ExportParts takes an entity list plus its part list and part
        /// type, ExportSingleParts takes one entity plus its part state.
        /// </summary>
        private readonly ApplicationExportPartsService exportParts;

        public ApplicationExportService(ApplicationExportPartsService exportParts)
        {
            this.exportParts = exportParts;
        }

        /// <summary>
        /// Returns the exported organization for the lot with the given number, with every part
        /// loaded in one query and linked commits resolved before mapping.
        /// </summary>
        public OrganizationDto ExportOrganization(int organizationLotNumber, RisDbContext context)
        {
            // Single throws if no lot has this number or if more than one does, so an unknown
            // number fails here rather than returning an empty DTO.
            var organizationLotId = context.OrganizationLots.Single(e => e.Number == organizationLotNumber).Id;

            // The Includes pull every navigation the DTO mapping reads, so mapping does not
            // trigger further loads for them. The state filter keeps only Completed, Rejected or
            // Returned commits. Single then demands exactly one such commit for the lot: a lot
            // with none, or with two commits in those states, throws.
            var organization = context.OrganizationCommits
                .Include(e => e.OrganizationBasicPart.Entity.OrganizationType)
                .Include(e => e.OrganizationCorrespondencePart.Entity.District)
                .Include(e => e.OrganizationCorrespondencePart.Entity.Country)
                .Include(e => e.OrganizationCorrespondencePart.Entity.Municipality)
                .Include(e => e.OrganizationCorrespondencePart.Entity.Settlement)
                .Include(e => e.OrganizationOtherPart.Entity)
                .Include(e => e.OrganizationFinancingInformationPart.Entity.ManagementType)
                .Include(e => e.OrganizationFinancingInformationPart.Entity.OwnershipType)
                .Include(e => e.OrganizationManagerParts.Select(s => s.Entity))
                .Include(e => e.OrganizationSpecialityParts.Select(s => s.Entity.EducationalForm))
                .Include(e => e.OrganizationSpecialityParts.Select(s => s.Entity.EducationalQualification))
                .Include(e => e.OrganizationSpecialityParts.Select(s => s.Entity.NationalStatisticalInstitute))
                .Include(e => e.OrganizationSpecialityParts.Select(s => s.Entity.NsiRegion))
                .Include(e => e.OrganizationSpecialityParts.Select(s => s.Entity.OrganizationSpecialityAccreditedDates))
                .Include(e => e.OrganizationSpecialityParts.Select(s => s.Entity.OrganizationSpecialityAttachedFiles))
                .Include(e => e.OrganizationSpecialityParts.Select(s => s.Entity.ResearchArea))
                .Include(e => e.OrganizationSpecialityParts.Select(s => s.Entity.OrganizationSpecialityLanguages.Select(m => m.Language)))
                .Include(e => e.OrganizationSpecialityParts.Select(s => s.Entity.Speciality))
                .Include(e => e.OrganizationAccreditedResearchAreaParts.Select(s => s.Entity.ResearchArea))
                .Include(e => e.OrganizationAccreditedResearchAreaParts.Select(s => s.Entity.OrganizationAccreditedResearchAreaDates))
                .Include(e => e.OrganizationSupportStaffParts.Select(s => s.Entity))
                .Include(e => e.OrganizationAdditionalPart.Entity)
                .Include(e => e.OrganizationAdditionalPart.Entity.OrganizationKidCodes.Select(s => s.KidCode))
                .Include(e => e.OrganizationAdditionalPart.Entity.OrganizationResearchAreas.Select(s => s.ResearchArea))
                .Include(e => e.EquipmentParts.Select(s => s.Entity))
                .Include(e => e.OrganizationProgramInterestParts.Select(s => s.Entity))
                .Where(e => e.LotId == organizationLotId && (e.State == AbInfrastructure.Register.CommitState.Completed || e.State == AbInfrastructure.Register.CommitState.Rejected || e.State == AbInfrastructure.Register.CommitState.Returned))
                .Single();

            // A non-null OrganizationLotId on the basic part means this organization points to
            // another organization lot (the scientist export treats a null value as a parent).
            // That lot's actual commit is loaded and attached so the export can include it. A
            // missing basic part or entity skips this step through the null-conditional chain.
            if (organization.OrganizationBasicPart?.Entity?.OrganizationLotId != null)
            {
                organization.OrganizationBasicPart.Entity.OrganizationCommit = CustomLogicService
                    .GetActualCommit<OrganizationCommit>(organization.OrganizationBasicPart.Entity.OrganizationLotId, true, context);
            }

            // Each program interest that names a program lot gets that program's actual commit
            // attached; interests without a ProgramLotId keep whatever ProgramCommit they already
            // had. This runs once per linked interest, each a separate lookup.
            foreach (var p in organization.OrganizationProgramInterestParts.Select(e => e.Entity))
            {
                if (p.ProgramLotId.HasValue)
                {
                    p.ProgramCommit = CustomLogicService
                        .GetActualCommit<LanriZa.ProgramModule.Models.ProgramCommit>(p.ProgramLotId, true, context);
                }
            }

            // Collection parts pass the entity list, the DTO type, the part type and the matching
            // part list in the same order, so entity i lines up with part i. Single parts pass
            // null as the part type and the part's own state instead. When a part or collection is
            // missing, the null-conditionals hand null to the export call rather than throwing
            // here.
            return new OrganizationDto
            {
                Equipments = exportParts.ExportParts<Equipment, EquipmentPart>(organization.EquipmentParts?.Select(s => s.Entity).ToList()
                    , typeof(EquipmentDto)
                    , typeof(EquipmentPart)
                    , context
                    , organization.EquipmentParts?.ToList()),

                OrganizationBasic = exportParts.ExportSingleParts<OrganizationBasic>(organization.OrganizationBasicPart?.Entity
                    , typeof(OrganizationBasicDto)
                    , null
                    , context
                    , organization.OrganizationBasicPart?.State),


                OrganizationAdditional = exportParts.ExportSingleParts<OrganizationAdditional>(organization.OrganizationAdditionalPart?.Entity
                    , typeof(OrganizationAdditionalDto)
                    , null
                    , context
                    , organization.OrganizationAdditionalPart?.State),

                OrganizationCorrespondence = exportParts.ExportSingleParts<OrganizationCorrespondence>(organization.OrganizationCorrespondencePart?.Entity
                    , typeof(OrganizationCorrespondenceDto)
                    , null
                    , context
                    , organization.OrganizationCorrespondencePart?.State),

                OrganizationFinancingInformation = exportParts.ExportSingleParts<OrganizationFinancingInformation>(organization.OrganizationFinancingInformationPart?.Entity
                    , typeof(OrganizationFinancingInformationDto)
                    , null
                    , context
                    , organization.OrganizationFinancingInformationPart?.State),

                OrganizationManagers = exportParts.ExportParts<OrganizationManager, OrganizationManagerPart>(organization.OrganizationManagerParts?.Select(s => s.Entity).ToList()
                    , typeof(OrganizationManagerDto)
                    , typeof(OrganizationManagerPart)
                    , context
                    , organization.OrganizationManagerParts?.ToList()),

                OrganizationSpecialities = exportParts.ExportParts<OrganizationSpeciality, OrganizationSpecialityPart>(organization.OrganizationSpecialityParts?.Select(s => s.Entity).ToList()
                    , typeof(OrganizationSpecialityDto)
                    , typeof(OrganizationSpecialityPart)
                    , context
                    , organization.OrganizationSpecialityParts?.ToList()),

                OrganizationAccreditedResearchAreas = exportParts.ExportParts<OrganizationAccreditedResearchArea, OrganizationAccreditedResearchAreaPart>(organization.OrganizationAccreditedResearchAreaParts?.Select(s => s.Entity).ToList()
                    , typeof(OrganizationAccreditedResearchAreaDto)
                    , typeof(OrganizationAccreditedResearchAreaPart)
                    , context
                    , organization.OrganizationAccreditedResearchAreaParts?.ToList()),

                OrganizationSupportStaffs = exportParts.ExportParts<OrganizationSupportStaff, OrganizationSupportStaffPart>(organization.OrganizationSupportStaffParts?.Select(s => s.Entity).ToList()
                    , typeof(OrganizationSupportStaffDto)
                    , typeof(OrganizationSupportStaffPart)
                    , context
                    , organization.OrganizationSupportStaffParts?.ToList()),

                OrganizationOther = exportParts.ExportSingleParts<OrganizationOther>(organization.OrganizationOtherPart?.Entity
                    , typeof(OrganizationOtherDto)
                    , null
                    , context
                    , organization.OrganizationOtherPart?.State),

                OrganizationProgramInterests = exportParts.ExportParts<OrganizationProgramInterest, OrganizationProgramInterestPart>(organization.OrganizationProgramInterestParts?.Select(s => s.Entity).ToList()
                    , typeof(OrganizationProgramInterestDto)
                    , typeof(OrganizationProgramInterestPart)
                    , context
                    , organization.OrganizationProgramInterestParts?.ToList())
            };
        }

        /// <summary>
        /// Returns one ScientistDto per scientist commit that holds an academic title tied to this
        /// organization, choosing the matching rule by whether the organization is a parent or a
        /// faculty.
        /// </summary>
        public ICollection<ScientistDto> ExportOrganizationScientists(int organizationLotNumber, RisDbContext context)
        {
            // Same lot lookup as the organization export; an unknown or duplicated number throws.
            var organizationLotId = context.OrganizationLots.Single(e => e.Number == organizationLotNumber).Id;

            // Uses a different filter from the other two exports. It accepts Completed or
            // CompletedAttachments commits whose basic part is Modified or Unchanged. Single again
            // requires exactly one match, so a lot without such a commit throws before any
            // scientist is read.
            var organizationCommit = context.OrganizationCommits
                .Include(e => e.OrganizationBasicPart.Entity)
                .Where(e => e.LotId == organizationLotId
                    && (e.State == AbInfrastructure.Register.CommitState.Completed || e.State == AbInfrastructure.Register.CommitState.CompletedAttachments)
                    && (e.OrganizationBasicPart.State == AbInfrastructure.Register.PartState.Modified || e.OrganizationBasicPart.State == AbInfrastructure.Register.PartState.Unchanged))
                .Single();

            // An organization whose basic data names no other organization lot is treated as a
            // parent; one that names a lot is treated as a faculty of it.
            var isParent = !organizationCommit.OrganizationBasicPart.Entity.OrganizationLotId.HasValue;

            // Keeps scientist commits in Completed, Rejected or Returned state that have at least
            // one academic title matching the organization. For a faculty, the title's
            // OrganizationFacultyLotId must equal the lot. For a parent, the title's
            // OrganizationLotId must equal the lot and the faculty lot must be null. For example,
            // with lot 7 as a parent, a title with organization lot 7 and faculty lot 12 does not
            // match, but the same title is matched when lot 12 is exported.
            var scientists = context.ScientistCommits
                .Include(t => t.ScientistBasicPart.Entity.Gender)
                .Include(t => t.ScientistBasicPart.Entity.BirthPlaceCountry)
                .Include(t => t.ScientistBasicPart.Entity.BirthPlaceSettlement)
                .Include(t => t.ScientistBasicPart.Entity.Citizenship)
                .Include(t => t.ScientistCorrespondencePart.Entity.Country)
                .Include(t => t.ScientistCorrespondencePart.Entity.District)
                .Include(t => t.ScientistCorrespondencePart.Entity.Municipality)
                .Include(t => t.ScientistCorrespondencePart.Entity.Settlement)
                .Include(t => t.ScientistOtherPart.Entity)
                .Include(t => t.ScientistOtherPart.Entity.ScientistOtherResearchAreas.Select(s => s.ResearchArea))
                .Include(t => t.LanguageSkillParts.Select(e => e.Entity.Language))
                .Include(t => t.LanguageSkillParts.Select(e => e.Entity.Reading))
                .Include(t => t.LanguageSkillParts.Select(e => e.Entity.Speaking))
                .Include(t => t.LanguageSkillParts.Select(e => e.Entity.Writing))
                .Include(t => t.PublicationParts.Select(e => e.Entity.Type))
                .Include(t => t.PublicationParts.Select(e => e.Entity.Language))
                .Include(t => t.ScientistAcademicRankParts.Select(e => e.Entity))
                .Include(t => t.ScientistAcademicRankParts.Select(e => e.Entity.AcademicRank))
                .Include(t => t.ScientistAcademicRankParts.Select(e => e.Entity.Country))
                .Include(t => t.ScientistAcademicTitleParts.Select(e => e.Entity.AcademicTitle))
                .Include(t => t.ScientistAcademicTitleParts.Select(e => e.Entity.ResearchArea))
                .Include(t => t.ScientistHonorableTitleParts.Select(e => e.Entity.HonorableTitle))
                .Where(t => t.ScientistAcademicTitleParts.Any(e => !isParent
                        ? e.Entity.OrganizationFacultyLotId == organizationCommit.LotId
                        : e.Entity.OrganizationLotId == organizationCommit.LotId && e.Entity.OrganizationFacultyLotId == null)
                    && (t.State == AbInfrastructure.Register.CommitState.Completed
                        || t.State == AbInfrastructure.Register.CommitState.Rejected || t.State == AbInfrastructure.Register.CommitState.Returned))
                .ToList();

            // No matching scientists yields an empty list, not null.
            var result = new List<ScientistDto>();
            foreach (var scientist in scientists)
            {
                var scientistDto = new ScientistDto();
                // For each academic rank that names an organization lot, the organization's actual
                // commit is attached before the rank parts are exported below.
                if (scientist.ScientistAcademicRankParts.Count > 0)
                {
                    foreach (var e in scientist.ScientistAcademicRankParts)
                    {
                        if (e.Entity.OrganizationLotId != null)
                        {
                            e.Entity.OrganizationCommit
                                = CustomLogicService
                                    .GetActualCommit<OrganizationCommit>(e.Entity.OrganizationLotId, true, context);
                        }
                    }
                }

                // Titles can name both an organization lot and a faculty lot. Each is resolved on
                // its own, so a title may end up with one, both or neither commit attached.
                if (scientist.ScientistAcademicTitleParts.Count > 0)
                {
                    foreach (var t in scientist.ScientistAcademicTitleParts)
                    {
                        if (t.Entity.OrganizationLotId != null)
                        {
                            t.Entity.OrganizationCommit
                                = CustomLogicService
                                    .GetActualCommit<OrganizationCommit>(t.Entity.OrganizationLotId, true, context);
                        }
                        if (t.Entity.OrganizationFacultyLotId != null)
                        {
                            t.Entity.OrganizationFacultyCommit
                                = CustomLogicService
                                    .GetActualCommit<OrganizationCommit>(t.Entity.OrganizationFacultyLotId, true, context);
                        }
                    }
                }

                // Called on the basic entity before it is exported, so the exported basic data is
                // built from the entity after this call. There is no null check here, so every
                // matched scientist commit must have a basic part with an entity.
                scientist.ScientistBasicPart.Entity.HideUin();

                // Single parts take the entity with its part state and no part type; the
                // null-conditionals pass null for a missing part.
                scientistDto.ScientistBasic = exportParts.ExportSingleParts<ScientistBasic>(scientist.ScientistBasicPart?.Entity
                    , typeof(ScientistBasicDto)
                    , null
                    , context
                    , scientist.ScientistBasicPart?.State);

                scientistDto.ScientistOther = exportParts.ExportSingleParts<ScientistOther>(scientist.ScientistOtherPart?.Entity
                    , typeof(ScientistOtherDto)
                    , null
                    , context
                    , scientist.ScientistOtherPart?.State);

                scientistDto.ScientistCorrespondence = exportParts.ExportSingleParts<ScientistCorrespondence>(scientist.ScientistCorrespondencePart?.Entity
                    , typeof(ScientistCorrespondenceDto)
                    , null
                    , context
                    , scientist.ScientistCorrespondencePart?.State);

                // Collection parts pass the entity list and the part list built from the same
                // source collection, so both lists have the same order and length.
                scientistDto.LanguageSkill = exportParts.ExportParts<LanguageSkill, LanguageSkillPart>(scientist.LanguageSkillParts?.Select(e => e.Entity).ToList()
                    , typeof(LanguageSkillDto)
                    , typeof(LanguageSkillPart)
                    , context
                    , scientist.LanguageSkillParts?.ToList());

                scientistDto.Publication = exportParts.ExportParts<Publication, PublicationPart>(scientist.PublicationParts?.Select(t => t.Entity).ToList()
                    , typeof(PublicationDto)
                    , typeof(PublicationPart)
                    , context
                    , scientist.PublicationParts?.ToList());

                scientistDto.ScientistAcademicTitle = exportParts.ExportParts<ScientistAcademicTitle, ScientistAcademicTitlePart>(scientist.ScientistAcademicTitleParts?.Select(t => t.Entity).ToList()
                    , typeof(ScientistAcademicTitleDto)
                    , typeof(ScientistAcademicTitlePart)
                    , context
                    , scientist.ScientistAcademicTitleParts?.ToList());

                scientistDto.ScientistHonorableTitle = exportParts.ExportParts<ScientistHonorableTitle, ScientistHonorableTitlePart>(scientist.ScientistHonorableTitleParts?.Select(t => t.Entity).ToList()
                    , typeof(ScientistHonorableTitleDto)
                    , typeof(ScientistHonorableTitlePart)
                    , context
                    , scientist.ScientistHonorableTitleParts?.ToList());

                scientistDto.ScientistAcademicRank = exportParts.ExportParts<ScientistAcademicRank, ScientistAcademicRankPart>(scientist.ScientistAcademicRankParts?.Select(t => t.Entity).ToList()
                    , typeof(ScientistAcademicRankDto)
                    , typeof(ScientistAcademicRankPart)
                    , context
                    , scientist.ScientistAcademicRankParts?.ToList());

                // The lot number is read with a separate query for each scientist, and Single
                // throws if the commit's LotId has no lot row.
                scientistDto.ScientistLotNumber = context.ScientistLots.Single(t => t.Id == scientist.LotId).Number;

                result.Add(scientistDto);
            }
            // The result follows the order returned by the scientist query; no sorting is applied.
            return result;
        }

        /// <summary>
        /// Returns one ProjectDto for every project commit whose basic data names this organization
        /// lot, with organization, competition and program links resolved first.
        /// </summary>
        public ICollection<ProjectDto> ExportOrganizationProjects(int organizationLotNumber, RisDbContext context)
        {
            // An unknown or duplicated lot number throws here, before any project is read.
            var organizationLotId = context.OrganizationLots.Single(e => e.Number == organizationLotNumber).Id;

            // Filters on the basic part's OrganizationLotId and on Completed, Rejected or Returned
            // state, and keeps every matching commit rather than requiring one. No matches gives
            // an empty result list.
            var projects = context.ProjectCommits
                .Include(e => e.ProjectBasicPart.Entity.ProjectType)
                .Include(e => e.ProjectBasicPart.Entity.ProjectResearchAreas)
                .Include(e => e.ProjectPartnerOrganizationParts.Select(s => s.Entity))
                .Include(e => e.ProjectPartnerScientistParts.Select(s => s.Entity))
                .Include(e => e.ProjectTeamScientistParts.Select(s => s.Entity))
                .Include(e => e.ProjectFinancingInformationPart.Entity)
                .Where(e => e.ProjectBasicPart.Entity.OrganizationLotId == organizationLotId
                    && (e.State == AbInfrastructure.Register.CommitState.Completed || e.State == AbInfrastructure.Register.CommitState.Rejected || e.State == AbInfrastructure.Register.CommitState.Returned))
                .ToList();

            var result = new List<ProjectDto>();
            foreach (var project in projects)
            {
                // A new DTO for each project commit, filled part by part below.
                var dto = new ProjectDto();

                // The owning organization's actual commit is attached so the exported basic data
                // carries it; a project without a basic part skips this.
                if (project.ProjectBasicPart?.Entity?.OrganizationLotId != null)
                {
                    project.ProjectBasicPart.Entity.OrganizationCommit = CustomLogicService
                        .GetActualCommit<OrganizationCommit>(project.ProjectBasicPart.Entity.OrganizationLotId, true, context);
                }

                // Each partner organization that names a lot gets its actual commit attached;
                // partners without a lot are exported as loaded.
                if (project.ProjectPartnerOrganizationParts.Count > 0)
                {
                    foreach (var e in project.ProjectPartnerOrganizationParts)
                    {
                        if (e.Entity.OrganizationLotId != null)
                        {
                            e.Entity.OrganizationCommit
                                = CustomLogicService
                                    .GetActualCommit<OrganizationCommit>(e.Entity.OrganizationLotId, true, context);
                        }
                    }
                }

                // The four financing links are resolved independently, with primary and additional
                // financing each able to point to a competition lot and a program lot. For
                // example, a project with only a primary competition and an additional program
                // gets exactly two commits attached. The other two commit references stay as
                // loaded.
                if (project.ProjectFinancingInformationPart?.Entity?.CompetitionLotPrimaryFinancingId != null)
                {
                    project.ProjectFinancingInformationPart.Entity.CompetitionCommitPrimaryFinancing = CustomLogicService
                        .GetActualCommit<CompetitionCommit>(project.ProjectFinancingInformationPart?.Entity?.CompetitionLotPrimaryFinancingId, true, context);
                }

                if (project.ProjectFinancingInformationPart?.Entity?.CompetitionLotAdditionalFinancingId != null)
                {
                    project.ProjectFinancingInformationPart.Entity.CompetitionCommitAdditionalFinancing = CustomLogicService
                        .GetActualCommit<CompetitionCommit>(project.ProjectFinancingInformationPart?.Entity?.CompetitionLotAdditionalFinancingId, true, context);
                }

                if (project.ProjectFinancingInformationPart?.Entity?.ProgramLotPrimaryFinancingId != null)
                {
                    project.ProjectFinancingInformationPart.Entity.ProgramCommitPrimaryFinancing = CustomLogicService
                        .GetActualCommit<LanriZa.ProgramModule.Models.ProgramCommit>(project.ProjectFinancingInformationPart?.Entity?.ProgramLotPrimaryFinancingId, true, context);
                }

                if (project.ProjectFinancingInformationPart?.Entity?.ProgramLotAdditionalFinancingId != null)
                {
                    project.ProjectFinancingInformationPart.Entity.ProgramCommitAdditionalFinancing = CustomLogicService
                        .GetActualCommit<LanriZa.ProgramModule.Models.ProgramCommit>(project.ProjectFinancingInformationPart?.Entity?.ProgramLotAdditionalFinancingId, true, context);
                }

                // Single parts pass their part state; collection parts below pass their part type
                // and part list alongside the entities.
                dto.ProjectBasic = exportParts.ExportSingleParts<ProjectBasic>(project.ProjectBasicPart?.Entity
                    , typeof(ProjectBasicDto)
                    , null
                    , context
                    , project.ProjectBasicPart?.State);

                dto.ProjectPartnerOrganizations = exportParts.ExportParts<ProjectPartnerOrganization, ProjectPartnerOrganizationPart>(project.ProjectPartnerOrganizationParts?.Select(e => e.Entity).ToList()
                    , typeof(ProjectPartnerOrganizationDto)
                    , typeof(ProjectPartnerOrganizationPart)
                    , context
                    , project.ProjectPartnerOrganizationParts?.ToList());

                dto.ProjectPartnerScientists = exportParts.ExportParts<ProjectPartnerScientist, ProjectPartnerScientistPart>(project.ProjectPartnerScientistParts?.Select(e => e.Entity).ToList()
                    , typeof(ProjectPartnerScientistDto)
                    , typeof(ProjectPartnerScientistPart)
                    , context
                    , project.ProjectPartnerScientistParts?.ToList());

                dto.ProjectTeamScientists = exportParts.ExportParts<ProjectTeamScientist, ProjectTeamScientistPart>(project.ProjectTeamScientistParts?.Select(e => e.Entity).ToList()
                    , typeof(ProjectTeamScientistDto)
                    , typeof(ProjectTeamScientistPart)
                    , context
                    , project.ProjectTeamScientistParts?.ToList());

                dto.ProjectFinancingInformation = exportParts.ExportSingleParts<ProjectFinancingInformation>(project.ProjectFinancingInformationPart?.Entity
                    , typeof(ProjectFinancingInformationDto)
                    , null
                    , context
                    , project.ProjectFinancingInformationPart?.State);

                // One extra query per project to read the lot number; Single throws if the
                // commit's LotId has no project lot row.
                dto.ProjectLotNumber = context.ProjectLots.Single(t => t.Id == project.LotId).Number;

                result.Add(dto);
            }
            // The result order follows the project query; no sorting is applied.
            return result;
        }
    }
}
