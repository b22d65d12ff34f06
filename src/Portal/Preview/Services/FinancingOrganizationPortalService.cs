/*
 * Builds the portal preview of a financing organization from one commit and gathers other entities
 * that point to it by lot id. The preview mapping takes its basic, correspondence, other and
 * manager parts, and the include override eager-loads the correspondence address lookups. The load
 * step maps the other-contestant parts and queries programs and complexes that reference the given
 * lot id. A related entity is only picked up when its own commit is in the ACTUAL or STARTED
 * state.
 */
using LanriZa.ComplexModule.Enums;
using LanriZa.ComplexModule.Models;
using LanriZa.CompetitionModule.Models;
using LanriZa.FinancingOrganizationModule.Models;
using LanriZa.FinancingOrganizationModule.Models.Parts;
using LanriZa.OrganizationModule;
using LanriZa.Portal.Preview.Models;
using LanriZa.Portal.Preview.Models.FinacningOrganization;
using LanriZa.Portal.Preview.Models.FinancingOrganization;
using LanriZa.ProgramModule.Models;
using LanriZa.Services;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using AbInfrastructure.Register;

namespace LanriZa.Portal.Preview.Services
{
    public class FinancingOrganizationPortalService: BasePortalService<FinancingOrganizationCommit, FinancingOrganizationPreview>
    {
        private readonly CustomLogicService customLogicService;

        public FinancingOrganizationPortalService(RisDbContext context, CustomLogicService customLogicService) : base(context)
        {
            this.customLogicService = customLogicService;
        }

        protected override FinancingOrganizationPreview CreatePreview(FinancingOrganizationCommit commit)
        {
            // The correspondence and other parts are optional and map to null when absent.
            // FinancingOrganizationManagers is a deferred projection over the manager parts.
            return new FinancingOrganizationPreview
            {
                FinancingOrganizationBasic = commit.FinancingOrganizationBasicPart.Entity,
                FinancingOrganizationCorrespondence = commit.FinancingOrganizationCorrespondencePart?.Entity,
                FinancingOrganizationLotNumber = commit.Lot.Number,
                FinancingOrganizationOther = commit.FinancingOrganizationOtherPart?.Entity,
                FinancingOrganizationManagers = commit.FinancingOrganizationManagerParts.Select(p => p.Entity),
            };
        }

        protected override void LoadAdditionalProperties(int lotId, FinancingOrganizationCommit commit, FinancingOrganizationPreview preview)
        {
            // Select is deferred, so the GetCommit lookups inside the mapping run every time this
            // sequence is enumerated, once per part, and the context must still be usable then.
            // Programs and complexes, by contrast, are materialized right away by their ToList
            // calls.
            preview.FinancingOrganizationOtherContestantPreviews = commit.FinancingOrganizationOtherContestantParts.Select(MapFinancingOrganizationOtherContestantPreviews);
            preview.FinancingOrganizationProgramPreviews = LoadPrograms(lotId);
            preview.FinancingOrganizationComplexPreviews = LoadComplexes(lotId);
        }

        protected override IQueryable<FinancingOrganizationCommit> AddAdditionalIncludes(IQueryable<FinancingOrganizationCommit> query)
        {
            return query
                .Include(c => c.FinancingOrganizationCorrespondencePart.Entity.Settlement)
                .Include(c => c.FinancingOrganizationCorrespondencePart.Entity.Municipality)
                .Include(c => c.FinancingOrganizationCorrespondencePart.Entity.District)
                .Include(c => c.FinancingOrganizationCorrespondencePart.Entity.Country);
        }

        private IEnumerable<FinancingOrganizationComplexPreview> LoadComplexes(int lotId)
        {
            // A complex qualifies when any of its organization parts is of Financing type and has
            // FinancingOrganizationLotId equal to lotId. A null lot id never compares equal, so
            // such parts do not count. For lotId 7, a complex with a Financing part on lot 7 is
            // included, and one whose only Financing part is on lot 12 is not.
            return context.ComplexCommits
                .Where(c => c.State == CommitState.ACTUAL || c.State == CommitState.STARTED)
                .Where(c => c.ComplexOrganizationParts.Any(op => op.Entity.OrganizationTypeEnum == OrganizationTypeEnum.Financing && op.Entity.FinancingOrganizationLotId == lotId))
                .Select(c => new FinancingOrganizationComplexPreview
                {
                    ComplexBasic = c.ComplexBasicPart.Entity,
                    ComplexLotId = c.LotId,
                }).ToList();
        }

        private FinancingOrganizationOtherContestantPreview MapFinancingOrganizationOtherContestantPreviews(FinancingOrganizationOtherContestantPart part)
        {
            var result = new FinancingOrganizationOtherContestantPreview
            {
                FinancingOrganizationOtherContestant = part.Entity
            };
            // The two lookups run independently, so a part linked to both an organization and a
            // financing organization gets both basic entities. A part with neither link keeps only
            // its own entity.
            if (part.Entity.OrganizationLotId.HasValue)
            {
                var oc = customLogicService.GetCommit<OrganizationCommit>(part.Entity.OrganizationLotId, true, context);
                result.OrganizationBasic = oc.OrganizationBasicPart.Entity;
            }
            if (part.Entity.FinancingOrganizationLotId.HasValue)
            {
                var foc = customLogicService.GetCommit<FinancingOrganizationCommit>(part.Entity.FinancingOrganizationLotId, true, context);
                result.FinancingOrganizationBasic = foc.FinancingOrganizationBasicPart.Entity;
            }

            return result;
        }

        private IEnumerable<FinancingOrganizationCompetitionPreview> LoadCompetitions(int lotId)
        {
            // Matches current competitions whose basic part names this financing organization lot.
            // The HasValue check keeps competitions without a link out of the result.
            return context.CompetitionCommits
                .Where(c => c.State == CommitState.ACTUAL || c.State == CommitState.STARTED)
                .Where(c => c.CompetitionBasicPart.Entity.FinancingOrganizationLotId.HasValue && c.CompetitionBasicPart.Entity.FinancingOrganizationLotId.Value == lotId)
                .Select(c => new FinancingOrganizationCompetitionPreview
                {
                    CompetitionBasic = c.CompetitionBasicPart.Entity,
                    CompetitionLotId = c.LotId
                }).ToList();
        }

        private IEnumerable<FinancingOrganizationProgramPreview> LoadPrograms(int lotId)
        {
            // Applies the same filter as for competitions, here to program basic parts. The query
            // and its projection run in the database, and ToList returns a fixed list.
            return context.ProgramCommits
                .Where(c => c.State == CommitState.ACTUAL || c.State == CommitState.STARTED)
                .Where(c => c.ProgramBasicPart.Entity.FinancingOrganizationLotId.HasValue && c.ProgramBasicPart.Entity.FinancingOrganizationLotId.Value == lotId)
                .Select(c => new FinancingOrganizationProgramPreview
                {
                    ProgramBasic = c.ProgramBasicPart.Entity,
                    ProgramLotId = c.LotId
                })
                .ToList();
        }
    }
}
