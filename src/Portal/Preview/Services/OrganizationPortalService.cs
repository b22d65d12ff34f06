/*
 * Builds the portal preview of an organization from one organization commit. AddAdditionalIncludes
 * widens the commit query, and CreatePreview fills the preview from the commit's own parts.
 * LoadAdditionalProperties then adds records found by the organization's lot id: program
 * interests, the parent organization, complexes, projects, purposes, child organizations and
 * scientists. Records from other modules count only when their commit is in the Confirmed or
 * Current state. Some lookups use Single, so a lot with no matching commit, or with more than one,
 * throws instead of giving a partial preview.
 */
using LanriZa.ComplexModule.Enums;
using LanriZa.ComplexModule.Models;
using LanriZa.Lots.OrganizationModule.Models;
using LanriZa.Lots.OrganizationModule.Models.Parts;
using LanriZa.Lots.ScientistModule;
using LanriZa.Nomenclatures.Models;
using LanriZa.OrganizationModule;
using LanriZa.OrganizationModule.Models;
using LanriZa.ProgramModule.Models;
using LanriZa.ProjectModule.Models;
using LanriZa.PurposeModule.Models;
using LanriZa.Services;
using LanriZa.Portal.Preview.Models;
using LanriZa.Portal.Preview.Models.Organization;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using LanriZa.Portal.Models;
using LanriZa.Portal.PublicSearch.RasDtos;
using LanriZa.ProjectModule.Nomenclatures.Models;
using AbInfrastructure.Register;

namespace LanriZa.Portal.Preview.Services
{
    /// <summary>
    /// Plugs organization commits into the base portal service by overriding its include, creation
    /// and loading hooks. It uses the inherited context for every query.
    /// </summary>
    public class OrganizationPortalService : BasePortalService<OrganizationCommit, OrganizationPreview>
    {
        /// <summary>
        /// Used to fetch program commits and program priority parts for the program interest
        /// previews.
        /// </summary>
        private readonly CustomLogicService customLogicService;
        /// <summary>
        /// Supplies the scientist list that GetOrganizationScientistPreviews filters and enriches.
        /// </summary>
        private readonly RasScientistCommitNomenclatureService rasScientistCommitNomenclatureService;

        public OrganizationPortalService(RisDbContext context, CustomLogicService customLogicService, RasScientistCommitNomenclatureService rasScientistCommitNomenclatureService) : base(context)
        {
            this.customLogicService = customLogicService;
            this.rasScientistCommitNomenclatureService = rasScientistCommitNomenclatureService;
        }

        /// <summary>
        /// Eager-loads the navigations that CreatePreview hands to the preview, so the preview can
        /// reach them. This covers KID codes, research areas, organization type, ownership and
        /// management types, and correspondence country.
        /// </summary>
        protected override IQueryable<OrganizationCommit> AddAdditionalIncludes(IQueryable<OrganizationCommit> query)
        {
            return query
                .Include(c => c.OrganizationAdditionalPart.Entity.OrganizationKidCodes.Select(okc => okc.KidCode))
                .Include(c => c.OrganizationAdditionalPart.Entity.OrganizationResearchAreas.Select(ora => ora.ResearchArea))
                .Include(c => c.OrganizationBasicPart.Entity.OrganizationType)
                .Include(c => c.OrganizationFinancingInformationPart.Entity.OwnershipType)
                .Include(c => c.OrganizationCorrespondencePart.Entity.Country)
                .Include(c => c.OrganizationFinancingInformationPart.Entity.ManagementType);
        }

        /// <summary>
        /// The part entities are copied with null-conditional access, so a missing single part
        /// leaves its preview field null. The manager and equipment collections are used as they
        /// are. The accredited area and speciality lists are loaded by commit id, not by lot id.
        /// </summary>
        protected override OrganizationPreview CreatePreview(OrganizationCommit commit)
        {
            var p = new OrganizationPreview
            {
                OrganizationCorrespondence = commit.OrganizationCorrespondencePart?.Entity,
                OrganizationOther = commit.OrganizationOtherPart?.Entity,
                OrganizationAdditional = commit.OrganizationAdditionalPart?.Entity,
                OrganizationFinancingInformation = commit.OrganizationFinancingInformationPart?.Entity,
                OrganizationManagers = commit.OrganizationManagerParts.Select(mp => mp.Entity),
                Equipment = commit.EquipmentParts.Select(ep => ep.Entity),
                AccreditedResearchAreaParts = GetOrganizationAccreditedResearchAreaParts(commit.Id),
                SpecialityHigherParts = GetOrganizationSpecialityParts(commit.Id,true),
                SpecialityDoctorParts = GetOrganizationSpecialityParts(commit.Id,false),
            };

            // OrganizationBasicPreview is built only when a basic entity exists.
            // LoadSubordinationOrganization checks for this and does nothing without it.
            if (commit.OrganizationBasicPart?.Entity != null)
            {
                p.OrganizationBasicPreview = new OrganizationBasicPreview
                {
                    OrganizationLotNumber = commit.Lot.Number,
                    OrganizationBasic = commit.OrganizationBasicPart.Entity
                };
            }

            return p;
        }

        /// <summary>
        /// Everything here is looked up by the organization's lot id rather than by this commit.
        /// Each related list except the program interests is materialized before it is assigned.
        /// </summary>
        protected override void LoadAdditionalProperties(int lotId, OrganizationCommit commit, OrganizationPreview preview)
        {
            // This Select is not materialized, so GetOrganizationProgramInterestPreview runs its
            // database lookups only when the sequence is enumerated, and again on every later
            // enumeration.
            preview.OrganizationProgramInterestPreviews = commit.OrganizationProgramInterestParts.Select(GetOrganizationProgramInterestPreview);
            
            LoadSubordinationOrganization(preview);
            LoadOrganizationRelatedComplexes(lotId, preview);
            preview.OrganizationProjectPreviews = GetOrganizationProjectPreviews(lotId);
            preview.OrganizationProjectPartnerPreviews = GetOrganizationProjectPartnerPreviews(lotId);
            preview.OrganizationPurposePreviews = GetOrganizationPurposePreviews(lotId);
            preview.OrganizationChildOrganizationsPreviews = GetOrganizationChildOrganizationsPreviews(lotId);

            // This makes a Single query against the lot and throws if the lot has no Confirmed or
            // Current commit whose basic part is Modified or Unchanged.
            preview.OrganizationScientistPreviews = GetOrganizationScientistPreviews(lotId);
        }

        /// <summary>
        /// Fills four lists of complexes tied to this lot, each limited to Confirmed or Current
        /// complex commits. The three coordinator lists need both the role flag and the matching
        /// coordinator lot id. For example, a complex with IsFinancialCoordinatorRND false is left
        /// out of FinancialCoordinatorComplexes even if its financial coordinator lot id equals
        /// lotId.
        /// </summary>
        private void LoadOrganizationRelatedComplexes(int lotId, OrganizationPreview preview)
        {
            preview.CoordinatorComplexes = context.ComplexCommits.Where(e => e.ComplexBasicPart.Entity.IsCoordinatorRND &&
                                                         e.ComplexBasicPart.Entity.OrganizationCoordinatorLotId == lotId && (e.State == CommitStates.Confirmed || e.State == CommitStates.Current)
            ).Select(c => new OrganizationComplexPreview
                { ComplexBasic = c.ComplexBasicPart.Entity, ComplexLotId = c.LotId }).ToList();
            
            preview.FinancialCoordinatorComplexes = context.ComplexCommits.Where(e => e.ComplexBasicPart.Entity.IsFinancialCoordinatorRND &&
                                                         e.ComplexBasicPart.Entity.OrganizationFinancialCoordinatorLotId == lotId && (e.State == CommitStates.Confirmed || e.State == CommitStates.Current)
            ).Select(c => new OrganizationComplexPreview
                { ComplexBasic = c.ComplexBasicPart.Entity, ComplexLotId = c.LotId }).ToList();
            
            preview.ScientificCoordinatorComplexes = context.ComplexCommits.Where(e => e.ComplexBasicPart.Entity.IsScientificCoordinatorRND &&
                                                         e.ComplexBasicPart.Entity.OrganizationScientificCoordinatorLotId == lotId && (e.State == CommitStates.Confirmed || e.State == CommitStates.Current)
            ).Select(c => new OrganizationComplexPreview
                { ComplexBasic = c.ComplexBasicPart.Entity, ComplexLotId = c.LotId }).ToList();
            
            // Consortium membership means the complex has any organization part whose type is
            // Scientific and whose lot id is this one. A complex can appear here as well as in the
            // coordinator lists.
            preview.ConsortiumMemberComplexes = context.ComplexCommits.Where(e =>
                                                            e.ComplexOrganizationParts.Any(t => t.Entity.OrganizationTypeEnum == OrganizationTypeEnum.Scientific &&
                                                                                                t.Entity.OrganizationLotId == lotId) &&
                                                                                                (e.State == CommitStates.Confirmed || e.State == CommitStates.Current)
            ).Select(c => new OrganizationComplexPreview
                { ComplexBasic = c.ComplexBasicPart.Entity, ComplexLotId = c.LotId }).ToList();
        }

        private void LoadSubordinationOrganization(OrganizationPreview preview)
        {
            // This requires OrganizationBasicPreview to be set. CreatePreview sets it only when
            // the commit has a basic part, and without it nothing is loaded here.
            if (preview.OrganizationBasicPreview != null && preview.OrganizationBasicPreview.OrganizationBasic.OrganizationLotId.HasValue)
            {
                // Single throws if the parent lot has no Confirmed or Current commit, or has more
                // than one.
                var superiorOrganizationCommit = 
                    context.OrganizationCommits.Include(c => c.OrganizationBasicPart.Entity)
                        .Single(c => c.LotId == preview.OrganizationBasicPreview.OrganizationBasic.OrganizationLotId.Value && (c.State == CommitStates.Confirmed || c.State == CommitStates.Current));
                
                // The parent lot's id and basic entity are stored in the fields named
                // SubordinateOrganization.
                preview.OrganizationBasicPreview.SubordinateOrganizationLotId = superiorOrganizationCommit.LotId;
                preview.OrganizationBasicPreview.SubordinateOrganizationBasic = superiorOrganizationCommit.OrganizationBasicPart.Entity;
            }
        }
        /// <summary>
        /// Fetches scientists for this lot and clears each scientist's Uin. It attaches an
        /// organization commit to every academic rank that has an institution, and reduces academic
        /// degrees to one for each degree type.
        /// </summary>
        private IEnumerable<RndScientistCommitNomenclatureDto> GetOrganizationScientistPreviews(int lotId)
        {
            // isNoSecondary is true when this organization's basic entity has no
            // OrganizationLotId, that is, no parent organization lot.
            var isNoSecondary = context.OrganizationCommits
                .Include(e => e.OrganizationBasicPart.Entity)
                .Single(e => e.LotId == lotId && (e.State == CommitStates.Confirmed || e.State == CommitStates.Current) &&
                             (e.OrganizationBasicPart.State == PartState.Modified ||
                              e.OrganizationBasicPart.State == PartState.Unchanged)).OrganizationBasicPart.Entity.OrganizationLotId == null;
            var scientists = rasScientistCommitNomenclatureService.GetScientistsFromRas(null, int.MaxValue, 0, lotId, isNoSecondary, true);
            // Caches institution commits by lot id so each institution is queried once per call.
            // For example, three ranks at institution 12 cause one query for lot 12.
            var institutions = new Dictionary<int, OrganizationCommit>();
            foreach (var scientist in scientists)
            {
                scientist.Uin = null;
                foreach (var academicRank in scientist.AcademicRanks)
                {
                    if(academicRank.InstitutionId.HasValue)
                    { 
                        // A parent institution takes precedence. A rank with InstitutionId 12 and
                        // InstitutionByParentId 7 is linked to the commit of lot 7; without a
                        // parent it is linked to lot 12.
                        var organizationLotId = academicRank.InstitutionByParentId.HasValue ? academicRank.InstitutionByParentId.Value : academicRank.InstitutionId.Value;
                        if(!institutions.ContainsKey(organizationLotId)) {
                            // AsNoTracking loads the commit without change tracking. Single throws
                            // if the institution lot has no Confirmed or Current commit, or has
                            // several.
                            institutions[organizationLotId] = context.OrganizationCommits.AsNoTracking()
                                .Include(c => c.OrganizationBasicPart.Entity).Where(c => c.State == CommitStates.Confirmed || c.State == CommitStates.Current)
                                .Single(c => c.LotId == organizationLotId);
                        }
                        academicRank.OrganizationCommit = institutions[organizationLotId];
                    }
                }

                // Groups the degrees by degree type id and keeps the lowest Id in each group;
                // degrees with no type form a single group. For example, degrees 4 and 9 of type 2
                // become degree 4 alone.
                scientist.AcademicDegrees = scientist.AcademicDegrees.GroupBy((r) => r.AcademicDegreeType?.Id).
                                            Select(c => c.OrderBy(g => g.Id).First()).ToList();
            }
            return scientists;
        }

        /// <summary>
        /// Child organizations are the Confirmed or Current organization commits whose basic part
        /// points at this lot through OrganizationLotId.
        /// </summary>
        private IEnumerable<OrganizationChildOrganizationsPreview> GetOrganizationChildOrganizationsPreviews(int lotId)
        {
            return context.OrganizationCommits
                .Where(c => c.OrganizationBasicPart.Entity.OrganizationLotId == lotId && (c.State == CommitStates.Confirmed || c.State == CommitStates.Current))
                .Select(c => new OrganizationChildOrganizationsPreview
                {
                    OrganizationLotId = c.LotId,
                    OrganizationBasicPreview = new OrganizationBasicPreview
                    {
                        OrganizationBasic = c.OrganizationBasicPart.Entity,
                        OrganizationLotNumber = c.Lot.Number
                    }
                }).ToList();
        }
        
        /// <summary>
        /// Lists Confirmed or Current purpose commits whose basic part names this organization lot.
        /// </summary>
        private IEnumerable<OrganizationPurposePreview> GetOrganizationPurposePreviews(int lotId)
        {
            return context.PurposeCommits
                .Where(c => c.PurposeBasicPart.Entity.OrganizationLotId == lotId && (c.State == CommitStates.Confirmed || c.State == CommitStates.Current) )
                .Select(c => new OrganizationPurposePreview
                {
                    PurposeBasic = c.PurposeBasicPart.Entity,
                    PurposeLotId = c.LotId
                }).ToList();
        }

        /// <summary>
        /// Lists projects in which this lot appears in any partner organization part. A project the
        /// organization leads is found only by GetOrganizationProjectPreviews, unless it is also
        /// listed as a partner.
        /// </summary>
        private IEnumerable<OrganizationProjectPreview> GetOrganizationProjectPartnerPreviews(int lotId)
        {
            return context.ProjectCommits
                .Where(c => c.ProjectPartnerOrganizationParts.Any(op => op.Entity.OrganizationLotId == lotId) && (c.State == CommitStates.Confirmed || c.State == CommitStates.Current))
                .Select(c => new OrganizationProjectPreview
                {
                    ProjectBasic = c.ProjectBasicPart.Entity,
                    ProjectLotId = c.LotId
                }).ToList();
        }

        private IEnumerable<OrganizationProjectPreview> GetOrganizationProjectPreviews(int lotId)
        {
            // ToList runs the query with ProjectType included. The Select that follows works on
            // the loaded list in memory.
            var commitQueryProjects = context.ProjectCommits
                .Include(c => c.ProjectBasicPart.Entity.ProjectType)
                .Where(c => c.ProjectBasicPart.Entity.OrganizationLotId == lotId && (c.State == CommitStates.Confirmed || c.State == CommitStates.Current) ).ToList();
            
            var projectPreviews = commitQueryProjects.Select(c => new OrganizationProjectPreview
            {
                ProjectBasic = c.ProjectBasicPart.Entity,
                ProjectLotId = c.LotId
            });
            
            return projectPreviews;
        }

        /// <summary>
        /// Combines the interest entity with the program's basic data and, when one is referenced,
        /// the chosen program priority. Missing data leaves the matching fields unset instead of
        /// throwing.
        /// </summary>
        private OrganizationProgramInterestPreview GetOrganizationProgramInterestPreview(OrganizationProgramInterestPart part)
        {
            // The commit returned here is used only for ProgramBasic and ProgramLotId. The
            // priority lookup below finds its commit id with a separate query.
            var programCommit = customLogicService.GetCommit<ProgramCommit>(part.Entity.ProgramLotId, true, context);
            var programPriority = new OrganizationProgramInterestPreview { OrganizationProgramInterest = part.Entity };
            if (part.Entity.ProgramPriorityInitialPartId.HasValue)
            {
                // The priority stays unset if the program lot has no Confirmed or Current commit,
                // even when GetCommit above returned one.
                var programId = context.ProgramCommits
                    .SingleOrDefault(c => c.LotId == part.Entity.ProgramLotId && (c.State == CommitStates.Confirmed || c.State == CommitStates.Current))?.Id;
                // GetPart receives the initial part id together with the current program commit
                // id.
                if (programId.HasValue)
                    programPriority.ProgramPriority = customLogicService.GetPart<ProgramPriorityPart, ProgramPriority>(part.Entity.ProgramPriorityInitialPartId.Value, programId.Value, context)?.Entity;
            }

            // When no program commit is found, the preview keeps only the interest and any
            // priority found above.
            if (programCommit == null) return programPriority;
            programPriority.ProgramBasic = programCommit.ProgramBasicPart?.Entity;
            programPriority.ProgramLotId = programCommit.LotId;

            return programPriority;
        }

        /// <summary>
        /// Returns only active accredited research area parts of the given commit, ordered by
        /// research area code number.
        /// </summary>
        private IEnumerable<OrganizationAccreditedResearchAreaPart> GetOrganizationAccreditedResearchAreaParts(int commitId)
        {
            var parts = new OrganizationAccreditedResearchAreaPart().GetAggregateRootIncludes(context)
                .Where(e => e.CommitId == commitId && e.Entity.IsActive).OrderBy(e=>e.Entity.ResearchArea.CodeNumber).ToList();
            return parts;
        }

        /// <summary>
        /// Both branches share the commit, IsActive and name-order conditions and differ only in
        /// the test on EducationalQualification Id 5. Together they cover every active speciality
        /// whose qualification is loaded, each in exactly one list.
        /// </summary>
        private IEnumerable<OrganizationSpecialityPart> GetOrganizationSpecialityParts(int commitId, bool higherParts)
        {
            List<OrganizationSpecialityPart> specialityParts; 
            if(higherParts)
            {
                specialityParts = new OrganizationSpecialityPart().GetAggregateRootIncludes(context)
                    .Where(e => e.CommitId == commitId && e.Entity.IsActive && e.Entity.EducationalQualification.Id != 5).OrderBy(e=>e.Entity.Name).ToList();
                return specialityParts;
            }
            else
            {
                specialityParts = new OrganizationSpecialityPart().GetAggregateRootIncludes(context)
                    .Where(e => e.CommitId == commitId && e.Entity.IsActive && e.Entity.EducationalQualification.Id == 5).OrderBy(e=>e.Entity.Name).ToList();
                return specialityParts;
            }
            
        }
    }
}
