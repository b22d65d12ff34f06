/*
 * Builds the portal preview of a program commit. CreatePreview copies the lot number and the
 * commit's parts into a ProgramPreview. LoadAdditionalProperties then looks up the financing
 * organization that the program's basic entity points to by lot id. It reads only commits in
 * Confirmed or Acknowledged state and fills the organization fields of the same
 * ProgramBasicPreview object.
 */
using LanriZa.ProgramModule.Models;
using LanriZa.Portal.Preview.Models;
using LanriZa.Portal.Preview.Models.Program;
using System.Data.Entity;
using System.Linq;
using AbInfrastructure.Register;

namespace LanriZa.Portal.Preview.Services
{
    public class ProgramPortalService : BasePortalService<ProgramCommit, ProgramPreview>
    {
        public ProgramPortalService(RisDbContext context)
            : base(context)
        {
        }

        protected override ProgramPreview CreatePreview(ProgramCommit commit)
        {
            // Lot and ProgramBasicPart are dereferenced without null checks, so a commit missing
            // either throws here. The purpose part below is optional and may leave ProgramPurpose
            // null.
            ProgramBasicPreview programBasicPreview = new ProgramBasicPreview
                {
                    ProgramLotNumber = commit.Lot.Number,
                    ProgramBasic = commit.ProgramBasicPart.Entity,
                };

            ProgramPreview programPreview = new ProgramPreview
            {
                ProgramBasicPreview = programBasicPreview,
                ProgramPurpose = commit.ProgramPurposePart?.Entity,
                ProgramPriorities = commit.ProgramPriorityParts.Where(p => p.State != PartState.Deleted)
                                                                .Select(p => p.Entity).ToList(),
            };

            return programPreview;
        }

        protected override void LoadAdditionalProperties(int lotId, ProgramCommit commit, ProgramPreview preview)
        {
            LoadProgramBasicPreviewFinancingOrganization(preview.ProgramBasicPreview);
        }


        private void LoadProgramBasicPreviewFinancingOrganization(ProgramBasicPreview programBasicPreview)
        {
            if (programBasicPreview.ProgramBasic.FinancingOrganizationLotId != null)
            {
                // SingleOrDefault throws if more than one Confirmed or Acknowledged commit shares
                // the lot id. When none matches, the organization stays null and
                // FinancingOrganizationLotId keeps its previous value.
                var financingOrganizationCommit = context.FinancingOrganizationCommits
                                                 .Include(c => c.FinancingOrganizationBasicPart.Entity)
                                                 .SingleOrDefault(oc => oc.LotId == programBasicPreview.ProgramBasic.FinancingOrganizationLotId.Value
                                                                     && (oc.State == CommitState.Confirmed || oc.State == CommitState.Acknowledged));

                programBasicPreview.FinancingOrganizationBasic = financingOrganizationCommit?.FinancingOrganizationBasicPart?.Entity;
                if (financingOrganizationCommit != null)
                {
                    programBasicPreview.FinancingOrganizationLotId = financingOrganizationCommit.LotId;
                }
            }
        }
    }
}
