/*
 * Imports incoming organization, scientist and project DTOs into commit records that already exist
 * in the database. Each import method loads one commit by id with its parts, fills navigation
 * properties for the lots it references through CustomLogicService.GetActualCommit, then hands
 * each incoming part to ApplicationImportPartsService and calls SaveChanges after each part it
 * imports. Single parts are imported only when their state is Changed or ConditionallySaved; list
 * parts are imported whenever the incoming list is non-empty. Problems are appended to the
 * caller's error list rather than thrown. The CheckIf methods report whether a DTO carries any
 * part in one of the states that the import methods act on.
 */
using AbInfrastructure.Register;
using LanriZa.Application.Models;
using LanriZa.CompetitionModule.Models;
using LanriZa.Infrastructure.Linq;
using LanriZa.Infrastructure.OAuth;
using LanriZa.Lots.OrganizationModule.Models.Parts;
using LanriZa.Lots.ProjectModule.Dtos;
using LanriZa.Lots.ScientistModule.Models;
using LanriZa.Nomenclatures;
using LanriZa.Nomenclatures.Models;
using LanriZa.OrganizationModule;
using LanriZa.OrganizationModule.Models;
using LanriZa.ProgramModule.Models;
using LanriZa.ProjectModule.Models;
using LanriZa.ScientistModule;
using LanriZa.ScientistModule.Models;
using LanriZa.Services;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Linq;

namespace LanriZa.Application.Services
{
    /// <summary>
    /// Works on a RisDbContext that the caller supplies and keeps no database state of its own, so
    /// the caller decides the context lifetime and any surrounding transaction.
    /// </summary>
    public class ApplicationImportService
    {
        /// <summary>
        /// Does the per-part work (single parts, part lists and direct property copies) for all
        /// three import methods.
        /// </summary>
        private readonly ApplicationImportPartsService importParts;
        /// <summary>
        /// Read only in ImportOrganization, where the user type decides whether specialities and
        /// accredited research areas may be imported.
        /// </summary>
        private readonly UserContext userContext;

        /// <summary>
        /// Both dependencies are stored as given; nothing is checked for null here.
        /// </summary>
        public ApplicationImportService(ApplicationImportPartsService importParts, UserContext userContext)
        {
            this.importParts = importParts;
            this.userContext = userContext;
        }
        /// <summary>
        /// Returns the tracked commit with its part references replaced by whatever the parts
        /// service returned. The order of steps matters: the commit is loaded, the DTO is trimmed
        /// by user type, lot references are filled, and then each part is imported and saved in
        /// turn. Any SaveChanges that has already run is not undone by this method if a later part
        /// throws.
        /// </summary>
        public OrganizationCommit ImportOrganization(OrganizationDto organizationDto, int commitId, RisDbContext context, List<OrganizationImportErrorDto> orgImportErrors)
        {
            // The includes bring every part and its lookup entities into the context before the
            // parts service reads or replaces them. Single() throws when no commit has this id.
            var organizationCommit = context.OrganizationCommits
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
                .Include(e => e.OrganizationSpecialityParts.Select(s => s.Entity.OrganizationSpecialityLanguages.Select(m => m.Language)))
                .Include(e => e.OrganizationSpecialityParts.Select(s => s.Entity.OrganizationSpecialityAccreditedDates))
                .Include(e => e.OrganizationSpecialityParts.Select(s => s.Entity.ResearchArea))
                .Include(e => e.OrganizationSupportStaffParts.Select(s => s.Entity))
                .Include(e => e.OrganizationAccreditedResearchAreaParts.Select(s => s.Entity.ResearchArea))
                .Include(e => e.OrganizationAccreditedResearchAreaParts.Select(s => s.Entity.OrganizationAccreditedResearchAreaDates))
                .Include(e => e.OrganizationAdditionalPart.Entity)
                .Include(e => e.OrganizationAdditionalPart.Entity.OrganizationKidCodes)
                .Include(e => e.OrganizationAdditionalPart.Entity.OrganizationResearchAreas)
                .Include(e => e.EquipmentParts.Select(s => s.Entity))
                .Include(e => e.OrganizationProgramInterestParts.Select(s => s.Entity))
                .Where(e => e.Id == commitId)
                .Single();
            // Users whose type lacks this marker get both lists replaced by empty lists. Their
            // Count > 0 guards further down then skip those imports, so anything such a user sends
            // for these parts is dropped without an error entry.
            if (!userContext.UserType.Contains("rndSpecialityUser"))
            {
                organizationDto.OrganizationAccreditedResearchAreas = new List<Lots.OrganizationModule.Models.Parts.OrganizationAccreditedResearchAreaDto>();
                organizationDto.OrganizationSpecialities = new List<Lots.OrganizationModule.Models.Parts.OrganizationSpecialityDto>();
            }
            // Only the lot id is stored on the basic entity; the navigation property is filled
            // here with the commit that GetActualCommit returns for that lot, so it is set before
            // the basic part is imported.
            if (organizationCommit.OrganizationBasicPart?.Entity?.OrganizationLotId != null)
            {
                organizationCommit.OrganizationBasicPart.Entity.OrganizationCommit = CustomLogicService.GetActualCommit<OrganizationCommit>(organizationCommit.OrganizationBasicPart.Entity.OrganizationLotId, true, context);
            }
            // Does the same for each program interest, so every part that references a program lot
            // carries the resolved ProgramCommit before the interests are imported.
            foreach (var p in organizationCommit.OrganizationProgramInterestParts.Select(e => e.Entity))
            {
                if (p.ProgramLotId != null)
                {
                    p.ProgramCommit = CustomLogicService.GetActualCommit<ProgramCommit>(p.ProgramLotId, true, context);
                }
            }

            // Single parts in any other state, or missing from the DTO, leave the commit's
            // existing part untouched. Saving right after each import writes that part to the
            // database before the next one starts.
            if (organizationDto?.OrganizationBasic != null && (organizationDto?.OrganizationBasic?.State == PartState.Changed || organizationDto?.OrganizationBasic?.State == PartState.ConditionallySaved))
            {
                organizationCommit.OrganizationBasicPart = importParts.ImportSingleParts<OrganizationBasicDto, OrganizationBasicPart, OrganizationBasic>(organizationDto.OrganizationBasic, organizationCommit.OrganizationBasicPart, organizationCommit.Id, context, orgImportErrors);
                context.SaveChanges();
            }

            if (organizationDto?.OrganizationAdditional != null && (organizationDto?.OrganizationAdditional?.State == PartState.Changed || organizationDto?.OrganizationAdditional?.State == PartState.ConditionallySaved))
            {
                organizationCommit.OrganizationAdditionalPart = importParts.ImportSingleParts<OrganizationAdditionalDto, OrganizationAdditionalPart, OrganizationAdditional>(organizationDto.OrganizationAdditional, organizationCommit.OrganizationAdditionalPart, organizationCommit.Id, context, orgImportErrors);
                context.SaveChanges();
            }

            if (organizationDto?.OrganizationCorrespondence != null && (organizationDto?.OrganizationCorrespondence?.State == PartState.Changed || organizationDto?.OrganizationCorrespondence?.State == PartState.ConditionallySaved))
            {
                organizationCommit.OrganizationCorrespondencePart = importParts.ImportSingleParts<OrganizationCorrespondenceDto, OrganizationCorrespondencePart, OrganizationCorrespondence>(organizationDto.OrganizationCorrespondence, organizationCommit.OrganizationCorrespondencePart, organizationCommit.Id, context, orgImportErrors);
                context.SaveChanges();
            }

            if (organizationDto?.OrganizationOther != null && (organizationDto?.OrganizationOther?.State == PartState.Changed || organizationDto?.OrganizationOther?.State == PartState.ConditionallySaved))
            {
                organizationCommit.OrganizationOtherPart = importParts.ImportSingleParts<OrganizationOtherDto, OrganizationOtherPart, OrganizationOther>(organizationDto.OrganizationOther, organizationCommit.OrganizationOtherPart, organizationCommit.Id, context, orgImportErrors);
                context.SaveChanges();
            }

            if (organizationDto?.OrganizationFinancingInformation != null && (organizationDto?.OrganizationFinancingInformation?.State == PartState.Changed || organizationDto?.OrganizationFinancingInformation?.State == PartState.ConditionallySaved))
            {
                organizationCommit.OrganizationFinancingInformationPart = importParts.ImportSingleParts<OrganizationFinancingInformationDto, OrganizationFinancingInformationPart, OrganizationFinancingInformation>(organizationDto.OrganizationFinancingInformation, organizationCommit.OrganizationFinancingInformationPart, organizationCommit.Id, context, orgImportErrors);
                context.SaveChanges();
            }

            // List parts are passed on whenever the list is non-empty, whatever the item states;
            // the parts service handles each item according to its own state.
            if (organizationDto?.Equipments?.Count > 0)
            {
                organizationCommit.EquipmentParts = importParts.ImportMultiParts<EquipmentDto, EquipmentPart, Equipment>(organizationDto.Equipments, organizationCommit.EquipmentParts, organizationCommit.Id, context, orgImportErrors);
                context.SaveChanges();
            }

            if (organizationDto?.OrganizationManagers?.Count > 0)
            {
                organizationCommit.OrganizationManagerParts = importParts.ImportMultiParts<OrganizationManagerDto, OrganizationManagerPart, OrganizationManager>(organizationDto.OrganizationManagers, organizationCommit.OrganizationManagerParts, organizationCommit.Id, context, orgImportErrors);
                context.SaveChanges();
            }

            // Specialities are checked against the speciality catalogue and filled from it before
            // they reach the parts service, so only codes known to the catalogue are imported.
            if (organizationDto?.OrganizationSpecialities?.Count > 0)
            {
                // The catalogue is keyed by code and holds only active, verified rows with a
                // non-blank code, a qualification id and a research area id. That filter is what
                // makes the .Value read further down succeed. ToDictionary throws if two such rows
                // share a code, and the default string comparer makes the lookup case-sensitive.
                var dict = context.Specialities.AsNoTracking().Include(e => e.ResearchArea).Where(e => !(e.Code == null || e.Code.Trim() == String.Empty) && e.IsActive && e.IsVerified && e.EducationalQualificationId != null && e.ResearchAreaId != null).AsEnumerable().ToDictionary(e => e.Code, e => e);
                // Conditionally saved specialities are turned into removals rather than imported
                // as they are, so they go to the parts service marked Removed.
                foreach (var e in organizationDto?.OrganizationSpecialities.Where(e => e.State == PartState.ConditionallySaved))
                {
                    e.State = PartState.Removed;
                }
                // ToList takes a snapshot, so items can be removed from the DTO list during the
                // loop without breaking enumeration. AsEnumerable selects LINQ's Reverse, which
                // returns a reversed sequence, rather than List.Reverse, which reverses in place
                // and returns nothing. Error entries are therefore added in reverse list order.
                foreach (var e in organizationDto?.OrganizationSpecialities?.Where(e => e.State == PartState.Changed).ToList().AsEnumerable().Reverse())
                {
                    // A Changed item is rejected when it has no speciality, when its code is
                    // blank, or when the catalogue lookup gives null. For example, a Changed item
                    // whose code is not among the active verified codes is removed here and
                    // produces one PartNotFound error.
                    if (e.Speciality == null || String.IsNullOrWhiteSpace(e.Speciality?.Code) || dict.GetDictValueOrNull(e.Speciality.Code) == null)
                    {
                        // Removing the item from the DTO list keeps it out of the ImportMultiParts
                        // call below. The error text quotes the rejected code and the item's
                        // InitialPartId.
                        organizationDto.OrganizationSpecialities.Remove(e);
                        var error = new OrganizationImportErrorDto { ErrorType = OrganizationImportErrorType.PartNotFound };
                        error.Text = $"Задължително е въвеждането на валиден код на МОН за специалност {e.Speciality?.Code}. Премахнат е импорт на специалност към обстоятелство {e.InitialPartId}.";
                        orgImportErrors.Add(error);
                        continue;
                    }
                    // The catalogue row overrides what the DTO sent: the code, qualification id,
                    // research area code and name all come from the catalogue entry.
                    var speciality = dict.GetDictValueOrNull(e.Speciality.Code);
                    e.CodeMON = speciality.Code;
                    // EducationalQualificationId is known to be non-null here because the
                    // catalogue query filters out null ids.
                    e.EducationalQualification = new EducationalQualificationDto { Id = speciality.EducationalQualificationId.Value };
                    e.ResearchArea = new ResearchAreaDto { Code = speciality.ResearchArea?.Code };
                    e.Name = speciality.Name;
                }
                // Receives the list as changed above: items marked Removed, valid Changed items
                // filled from the catalogue, and items in other states passed on unchanged.
                organizationCommit.OrganizationSpecialityParts = importParts.ImportMultiParts<OrganizationSpecialityDto, OrganizationSpecialityPart, OrganizationSpeciality>(organizationDto.OrganizationSpecialities, organizationCommit.OrganizationSpecialityParts, organizationCommit.Id, context, orgImportErrors);
                context.SaveChanges();
            }

            // Empty for users without the speciality marker, so this import runs only for those
            // users.
            if (organizationDto?.OrganizationAccreditedResearchAreas?.Count > 0)
            {
                organizationCommit.OrganizationAccreditedResearchAreaParts = importParts.ImportMultiParts<OrganizationAccreditedResearchAreaDto, OrganizationAccreditedResearchAreaPart, OrganizationAccreditedResearchArea>(organizationDto.OrganizationAccreditedResearchAreas, organizationCommit.OrganizationAccreditedResearchAreaParts, organizationCommit.Id, context, orgImportErrors);
                context.SaveChanges();
            }

            if (organizationDto?.OrganizationSupportStaffs?.Count > 0)
            {
                organizationCommit.OrganizationSupportStaffParts = importParts.ImportMultiParts<OrganizationSupportStaffDto, OrganizationSupportStaffPart, OrganizationSupportStaff>(organizationDto.OrganizationSupportStaffs, organizationCommit.OrganizationSupportStaffParts, organizationCommit.Id, context, orgImportErrors);
                context.SaveChanges();
            }

            if (organizationDto?.OrganizationProgramInterests?.Count > 0)
            {
                organizationCommit.OrganizationProgramInterestParts = importParts.ImportMultiParts<OrganizationProgramInterestDto, OrganizationProgramInterestPart, OrganizationProgramInterest>(organizationDto.OrganizationProgramInterests, organizationCommit.OrganizationProgramInterestParts, organizationCommit.Id, context, orgImportErrors);
                context.SaveChanges();
            }

            // The commit is returned still tracked by the caller's context, with its part
            // references replaced by the imported parts.
            return organizationCommit;
        }
        /// <summary>
        /// Follows the same pattern as ImportOrganization. The difference is the basic part: for a
        /// commit in the Initial state the DTO values are copied onto the existing basic entity
        /// instead of going through ImportSingleParts.
        /// </summary>
        public ScientistCommit ImportOrganizationScientists(ScientistDto scientistDto, int commitId, RisDbContext context, List<OrganizationImportErrorDto> orgImportErrors)
        {
            // Single() throws when no scientist commit has this id. The includes load the lookup
            // entities that the parts service works with.
            var scientistCommit = context.ScientistCommits
                .Include(t => t.ScientistBasicPart.Entity.Gender)
                .Include(t => t.ScientistBasicPart.Entity.BirthPlaceCountry)
                .Include(t => t.ScientistBasicPart.Entity.BirthPlaceSettlement)
                .Include(t => t.ScientistBasicPart.Entity.Citizenship)
                .Include(t => t.ScientistCorrespondencePart.Entity.Country)
                .Include(t => t.ScientistCorrespondencePart.Entity.District)
                .Include(t => t.ScientistCorrespondencePart.Entity.Municipality)
                .Include(t => t.ScientistCorrespondencePart.Entity.Settlement)
                .Include(t => t.ScientistOtherPart.Entity)
                .Include(t => t.ScientistOtherPart.Entity.ScientistOtherResearchAreas)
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
                .Where(e => e.Id == commitId)
                .Single();

            // For each academic rank that has an organization lot id, the navigation property is
            // filled with the commit resolved for that lot.
            if (scientistCommit.ScientistAcademicRankParts.Count > 0)
            {
                foreach (var rank in scientistCommit.ScientistAcademicRankParts)
                {
                    if (rank.Entity.OrganizationLotId != null)
                    {
                        rank.Entity.OrganizationCommit = CustomLogicService.GetActualCommit<OrganizationCommit>(rank.Entity.OrganizationLotId, true, context);
                    }
                }
            }
            // Academic titles can reference two organization lots, the organization and the
            // faculty, and each one that is set gets its own resolved commit.
            if (scientistCommit.ScientistAcademicTitleParts.Count > 0)
            {
                foreach (var title in scientistCommit.ScientistAcademicTitleParts)
                {
                    if (title.Entity.OrganizationLotId != null)
                    {
                        title.Entity.OrganizationCommit = CustomLogicService.GetActualCommit<OrganizationCommit>(title.Entity.OrganizationLotId, true, context);
                    }
                    if (title.Entity.OrganizationFacultyLotId != null)
                    {
                        title.Entity.OrganizationFacultyCommit = CustomLogicService.GetActualCommit<OrganizationCommit>(title.Entity.OrganizationFacultyLotId, true, context);
                    }
                }
            }

            // An Initial commit has its basic entity overwritten in place, whatever state the
            // incoming basic DTO has. No SaveChanges follows this copy; it reaches the database
            // through a later SaveChanges on the same context, either in this method or in the
            // caller.
            if (scientistCommit.State == CommitState.Initial)
            {
                // The part id and entity id are passed along with the target entity. Errors found
                // while copying go into the shared error list.
                importParts.CopyDtoPropertiesToDomainModel(scientistDto.ScientistBasic, scientistCommit.ScientistBasicPart.Entity, context, scientistCommit.ScientistBasicPart?.Id, scientistCommit.ScientistBasicPart?.Entity?.Id, orgImportErrors);
            }
            else
            {
                // For commits not in the Initial state, the basic part follows the same state rule
                // as the other single parts.
                if (scientistDto?.ScientistBasic != null && (scientistDto?.ScientistBasic?.State == PartState.Changed || scientistDto?.ScientistBasic?.State == PartState.ConditionallySaved))
                {
                    scientistCommit.ScientistBasicPart = importParts.ImportSingleParts<ScientistBasicDto, ScientistBasicPart, ScientistBasic>(scientistDto.ScientistBasic, scientistCommit.ScientistBasicPart, scientistCommit.Id, context, orgImportErrors);
                    context.SaveChanges();
                }
            }
            if (scientistDto?.ScientistOther != null && (scientistDto?.ScientistOther?.State == PartState.Changed || scientistDto?.ScientistOther?.State == PartState.ConditionallySaved))
            {
                scientistCommit.ScientistOtherPart = importParts.ImportSingleParts<ScientistOtherDto, ScientistOtherPart, ScientistOther>(scientistDto.ScientistOther, scientistCommit.ScientistOtherPart, scientistCommit.Id, context, orgImportErrors);
                context.SaveChanges();
            }
            // The incoming rank list replaces the commit's rank parts through the parts service;
            // the ranks that were resolved above are among the existing parts it receives.
            if (scientistDto?.ScientistAcademicRank?.Count > 0)
            {
                scientistCommit.ScientistAcademicRankParts = importParts.ImportMultiParts<ScientistAcademicRankDto, ScientistAcademicRankPart, ScientistAcademicRank>(scientistDto.ScientistAcademicRank, scientistCommit.ScientistAcademicRankParts, scientistCommit.Id, context, orgImportErrors);
                context.SaveChanges();
            }
            if (scientistDto?.ScientistCorrespondence != null && (scientistDto?.ScientistCorrespondence?.State == PartState.Changed || scientistDto?.ScientistCorrespondence?.State == PartState.ConditionallySaved))
            {
                scientistCommit.ScientistCorrespondencePart = importParts.ImportSingleParts<ScientistCorrespondenceDto, ScientistCorrespondencePart, ScientistCorrespondence>(scientistDto.ScientistCorrespondence, scientistCommit.ScientistCorrespondencePart, scientistCommit.Id, context, orgImportErrors);
                context.SaveChanges();
            }
            if (scientistDto?.ScientistAcademicTitle?.Count > 0)
            {
                scientistCommit.ScientistAcademicTitleParts = importParts.ImportMultiParts<ScientistAcademicTitleDto, ScientistAcademicTitlePart, ScientistAcademicTitle>(scientistDto.ScientistAcademicTitle, scientistCommit.ScientistAcademicTitleParts, scientistCommit.Id, context, orgImportErrors);
                context.SaveChanges();
            }
            if (scientistDto?.Publication?.Count > 0)
            {
                scientistCommit.PublicationParts = importParts.ImportMultiParts<PublicationDto, PublicationPart, Publication>(scientistDto.Publication, scientistCommit.PublicationParts, scientistCommit.Id, context, orgImportErrors);
                context.SaveChanges();
            }
            if (scientistDto?.ScientistHonorableTitle?.Count > 0)
            {
                scientistCommit.ScientistHonorableTitleParts = importParts.ImportMultiParts<ScientistHonorableTitleDto, ScientistHonorableTitlePart, ScientistHonorableTitle>(scientistDto.ScientistHonorableTitle, scientistCommit.ScientistHonorableTitleParts, scientistCommit.Id, context, orgImportErrors);
                context.SaveChanges();
            }
            if (scientistDto?.LanguageSkill?.Count > 0)
            {
                scientistCommit.LanguageSkillParts = importParts.ImportMultiParts<LanguageSkillDto, LanguageSkillPart, LanguageSkill>(scientistDto.LanguageSkill, scientistCommit.LanguageSkillParts, scientistCommit.Id, context, orgImportErrors);
                context.SaveChanges();
            }

            // The returned commit is still tracked by the caller's context.
            return scientistCommit;
        }
        /// <summary>
        /// Imports a project DTO into an existing project commit. The basic part follows the same
        /// Initial-state rule as in ImportOrganizationScientists.
        /// </summary>
        public ProjectCommit ImportOrganizationProjects(ProjectDto projectDto, int commitId, RisDbContext context, List<OrganizationImportErrorDto> orgImportErrors)
        {
            // Single() throws when no project commit has this id. The financing part is included
            // so that its lot ids can be read below.
            var projectCommit = context.ProjectCommits
                .Include(e => e.ProjectBasicPart.Entity.ProjectType)
                .Include(e => e.ProjectBasicPart.Entity.ProjectResearchAreas)
                .Include(e => e.ProjectPartnerOrganizationParts.Select(s => s.Entity))
                .Include(e => e.ProjectPartnerScientistParts.Select(s => s.Entity))
                .Include(e => e.ProjectTeamScientistParts.Select(s => s.Entity))
                .Include(e => e.ProjectFinancingInformationPart.Entity)
                .Where(e => e.Id == commitId)
                .Single();

            // The organization commit is resolved for the basic part only when that part, its
            // entity and the lot id are all present.
            if (projectCommit.ProjectBasicPart?.Entity?.OrganizationLotId != null)
            {
                projectCommit.ProjectBasicPart.Entity.OrganizationCommit = CustomLogicService.GetActualCommit<OrganizationCommit>(projectCommit.ProjectBasicPart.Entity.OrganizationLotId, true, context);
            }
            if (projectCommit.ProjectPartnerOrganizationParts.Count > 0)
            {
                foreach (var partner in projectCommit.ProjectPartnerOrganizationParts)
                {
                    if (partner.Entity.OrganizationLotId != null)
                    {
                        partner.Entity.OrganizationCommit = CustomLogicService.GetActualCommit<OrganizationCommit>(partner.Entity.OrganizationLotId, true, context);
                    }
                }
            }
            // The financing entity can point to four lots: a competition and a program, each both
            // primary and additional. Each lot id that is set gets its own resolved commit, and
            // the ones left null are skipped.
            if (projectCommit.ProjectFinancingInformationPart?.Entity?.CompetitionLotPrimaryFinancingId != null)
            {
                projectCommit.ProjectFinancingInformationPart.Entity.CompetitionCommitPrimaryFinancing = CustomLogicService.GetActualCommit<CompetitionCommit>(projectCommit.ProjectFinancingInformationPart?.Entity?.CompetitionLotPrimaryFinancingId, true, context);
            }
            if (projectCommit.ProjectFinancingInformationPart?.Entity?.CompetitionLotAdditionalFinancingId != null)
            {
                projectCommit.ProjectFinancingInformationPart.Entity.CompetitionCommitAdditionalFinancing = CustomLogicService.GetActualCommit<CompetitionCommit>(projectCommit.ProjectFinancingInformationPart?.Entity?.CompetitionLotAdditionalFinancingId, true, context);
            }
            // Program lots resolve to ProgramCommit and competition lots to CompetitionCommit; the
            // type argument decides which kind GetActualCommit returns.
            if (projectCommit.ProjectFinancingInformationPart?.Entity?.ProgramLotPrimaryFinancingId != null)
            {
                projectCommit.ProjectFinancingInformationPart.Entity.ProgramCommitPrimaryFinancing = CustomLogicService.GetActualCommit<ProgramCommit>(projectCommit.ProjectFinancingInformationPart?.Entity?.ProgramLotPrimaryFinancingId, true, context);
            }
            if (projectCommit.ProjectFinancingInformationPart?.Entity?.ProgramLotAdditionalFinancingId != null)
            {
                projectCommit.ProjectFinancingInformationPart.Entity.ProgramCommitAdditionalFinancing = CustomLogicService.GetActualCommit<ProgramCommit>(projectCommit.ProjectFinancingInformationPart?.Entity?.ProgramLotAdditionalFinancingId, true, context);
            }

            // For a commit in the Initial state the basic DTO is copied straight onto the existing
            // entity, whatever its state, and no SaveChanges follows here.
            if (projectCommit.State == CommitState.Initial)
            {
                importParts.CopyDtoPropertiesToDomainModel(projectDto.ProjectBasic, projectCommit.ProjectBasicPart.Entity, context, projectCommit.ProjectBasicPart?.Id, projectCommit.ProjectBasicPart?.Entity?.Id, orgImportErrors);
            }
            else
            {
                if (projectDto?.ProjectBasic != null && (projectDto?.ProjectBasic?.State == PartState.Changed || projectDto?.ProjectBasic?.State == PartState.ConditionallySaved))
                {
                    projectCommit.ProjectBasicPart = importParts.ImportSingleParts<ProjectBasicDto, ProjectBasicPart, ProjectBasic>(projectDto.ProjectBasic, projectCommit.ProjectBasicPart, projectCommit.Id, context, orgImportErrors);
                    context.SaveChanges();
                }
            }

            // Partner organizations, partner scientists and team scientists are each imported and
            // saved in turn, and only when their list is non-empty.
            if (projectDto?.ProjectPartnerOrganizations?.Count > 0)
            {
                projectCommit.ProjectPartnerOrganizationParts = importParts.ImportMultiParts<ProjectPartnerOrganizationDto, ProjectPartnerOrganizationPart, ProjectPartnerOrganization>(projectDto.ProjectPartnerOrganizations, projectCommit.ProjectPartnerOrganizationParts, projectCommit.Id, context, orgImportErrors);
                context.SaveChanges();
            }
            if (projectDto?.ProjectPartnerScientists?.Count > 0)
            {
                projectCommit.ProjectPartnerScientistParts = importParts.ImportMultiParts<ProjectPartnerScientistDto, ProjectPartnerScientistPart, ProjectPartnerScientist>(projectDto.ProjectPartnerScientists, projectCommit.ProjectPartnerScientistParts, projectCommit.Id, context, orgImportErrors);
                context.SaveChanges();
            }
            if (projectDto?.ProjectTeamScientists?.Count > 0)
            {
                projectCommit.ProjectTeamScientistParts = importParts.ImportMultiParts<ProjectTeamScientistDto, ProjectTeamScientistPart, ProjectTeamScientist>(projectDto.ProjectTeamScientists, projectCommit.ProjectTeamScientistParts, projectCommit.Id, context, orgImportErrors);
                context.SaveChanges();
            }
            // The financing part is imported last, after the lot references on the existing
            // financing entity have been resolved.
            if (projectDto?.ProjectFinancingInformation != null && (projectDto?.ProjectFinancingInformation?.State == PartState.Changed || projectDto?.ProjectFinancingInformation?.State == PartState.ConditionallySaved))
            {
                projectCommit.ProjectFinancingInformationPart = importParts.ImportSingleParts<ProjectFinancingInformationDto, ProjectFinancingInformationPart, ProjectFinancingInformation>(projectDto.ProjectFinancingInformation, projectCommit.ProjectFinancingInformationPart, projectCommit.Id, context, orgImportErrors);
                context.SaveChanges();
            }
            // The returned commit is still tracked by the caller's context.
            return projectCommit;
        }

        /// <summary>
        /// Returns true at the first part whose state is Changed or ConditionallySaved, checking
        /// single parts before lists. A null part, list or list item counts as unchanged.
        /// </summary>
        public bool CheckIfOrganizationHasChanges(OrganizationDto organizationDto)
        {
            if (organizationDto.OrganizationAdditional?.State == PartState.Changed || organizationDto.OrganizationAdditional?.State == PartState.ConditionallySaved)
            {
                return true;
            }
            if (organizationDto.OrganizationBasic?.State == PartState.Changed || organizationDto.OrganizationBasic?.State == PartState.ConditionallySaved)
            {
                return true;
            }
            if (organizationDto.OrganizationCorrespondence?.State == PartState.Changed || organizationDto.OrganizationCorrespondence?.State == PartState.ConditionallySaved)
            {
                return true;
            }
            if (organizationDto.OrganizationOther?.State == PartState.Changed || organizationDto.OrganizationOther?.State == PartState.ConditionallySaved)
            {
                return true;
            }
            if (organizationDto.OrganizationFinancingInformation?.State == PartState.Changed || organizationDto.OrganizationFinancingInformation?.State == PartState.ConditionallySaved)
            {
                return true;
            }
            // For example, a managers list holding [null, Unchanged item, Changed item] gives true
            // at the third item, while an empty or null list passes on to the next check.
            if (organizationDto.OrganizationManagers != null)
            {
                foreach (var t in organizationDto.OrganizationManagers)
                {
                    if (t?.State == PartState.Changed || t?.State == PartState.ConditionallySaved)
                    {
                        return true;
                    }
                }
            }
            if (organizationDto.OrganizationProgramInterests != null)
            {
                foreach (var t in organizationDto.OrganizationProgramInterests)
                {
                    if (t?.State == PartState.Changed || t?.State == PartState.ConditionallySaved)
                    {
                        return true;
                    }
                }
            }
            if (organizationDto.Equipments != null)
            {
                foreach (var t in organizationDto.Equipments)
                {
                    if (t?.State == PartState.Changed || t?.State == PartState.ConditionallySaved)
                    {
                        return true;
                    }
                }
            }
            if (organizationDto.OrganizationAccreditedResearchAreas != null)
            {
                foreach (var t in organizationDto.OrganizationAccreditedResearchAreas)
                {
                    if (t?.State == PartState.Changed || t?.State == PartState.ConditionallySaved)
                    {
                        return true;
                    }
                }
            }
            if (organizationDto.OrganizationSupportStaffs != null)
            {
                foreach (var t in organizationDto.OrganizationSupportStaffs)
                {
                    if (t?.State == PartState.Changed || t?.State == PartState.ConditionallySaved)
                    {
                        return true;
                    }
                }
            }
            // Specialities count only when Changed; a ConditionallySaved speciality alone returns
            // false. This matches ImportOrganization, which turns ConditionallySaved specialities
            // into removals.
            if (organizationDto.OrganizationSpecialities?.FirstOrDefault(e => e?.State == PartState.Changed) != null)
            {
                return true;
            }
            // This point is reached only when no checked part is Changed or ConditionallySaved.
            // Specialities that are ConditionallySaved are the one exception, as they are not
            // counted.
            return false;
        }
        /// <summary>
        /// Uses the same rule as CheckIfOrganizationHasChanges across the scientist's three single
        /// parts and five lists, and every list counts both Changed and ConditionallySaved items.
        /// </summary>
        public bool CheckIfScientistHasChanges(ScientistDto scientistDto)
        {
            if (scientistDto.ScientistBasic?.State == PartState.Changed || scientistDto.ScientistBasic?.State == PartState.ConditionallySaved)
            {
                return true;
            }
            if (scientistDto.ScientistOther?.State == PartState.Changed || scientistDto.ScientistOther?.State == PartState.ConditionallySaved)
            {
                return true;
            }
            if (scientistDto.ScientistCorrespondence?.State == PartState.Changed || scientistDto.ScientistCorrespondence?.State == PartState.ConditionallySaved)
            {
                return true;
            }
            // A null list or a null item inside a list is skipped rather than treated as a change.
            if (scientistDto.LanguageSkill != null)
            {
                foreach (var t in scientistDto.LanguageSkill)
                {
                    if (t?.State == PartState.Changed || t?.State == PartState.ConditionallySaved)
                    {
                        return true;
                    }
                }
            }
            if (scientistDto.Publication != null)
            {
                foreach (var t in scientistDto.Publication)
                {
                    if (t?.State == PartState.Changed || t?.State == PartState.ConditionallySaved)
                    {
                        return true;
                    }
                }
            }
            if (scientistDto.ScientistAcademicRank != null)
            {
                foreach (var t in scientistDto.ScientistAcademicRank)
                {
                    if (t?.State == PartState.Changed || t?.State == PartState.ConditionallySaved)
                    {
                        return true;
                    }
                }
            }
            if (scientistDto.ScientistHonorableTitle != null)
            {
                foreach (var t in scientistDto.ScientistHonorableTitle)
                {
                    if (t?.State == PartState.Changed || t?.State == PartState.ConditionallySaved)
                    {
                        return true;
                    }
                }
            }
            if (scientistDto.ScientistAcademicTitle != null)
            {
                foreach (var t in scientistDto.ScientistAcademicTitle)
                {
                    if (t?.State == PartState.Changed || t?.State == PartState.ConditionallySaved)
                    {
                        return true;
                    }
                }
            }
            // No part of the scientist DTO is Changed or ConditionallySaved.
            return false;
        }
        /// <summary>
        /// Checks the basic and financing parts first, then the partner organization, partner
        /// scientist and team scientist lists, and returns true at the first Changed or
        /// ConditionallySaved entry.
        /// </summary>
        public bool CheckIfProjectHasChanges(ProjectDto projectDto)
        {
            if (projectDto.ProjectBasic?.State == PartState.Changed || projectDto.ProjectBasic?.State == PartState.ConditionallySaved)
            {
                return true;
            }
            if (projectDto.ProjectFinancingInformation?.State == PartState.Changed || projectDto.ProjectFinancingInformation?.State == PartState.ConditionallySaved)
            {
                return true;
            }
            // Null lists and null items are skipped, so a project with every list empty or null
            // depends only on its two single parts.
            if (projectDto.ProjectPartnerOrganizations != null)
            {
                foreach (var t in projectDto.ProjectPartnerOrganizations)
                {
                    if (t?.State == PartState.Changed || t?.State == PartState.ConditionallySaved)
                    {
                        return true;
                    }
                }
            }
            if (projectDto.ProjectPartnerScientists != null)
            {
                foreach (var t in projectDto.ProjectPartnerScientists)
                {
                    if (t?.State == PartState.Changed || t?.State == PartState.ConditionallySaved)
                    {
                        return true;
                    }
                }
            }
            if (projectDto.ProjectTeamScientists != null)
            {
                foreach (var t in projectDto.ProjectTeamScientists)
                {
                    if (t?.State == PartState.Changed || t?.State == PartState.ConditionallySaved)
                    {
                        return true;
                    }
                }
            }
            // No part of the project DTO is Changed or ConditionallySaved.
            return false;
        }
    }
}
