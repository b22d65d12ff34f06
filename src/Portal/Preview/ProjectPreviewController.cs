/*
 * Builds a read-only preview of one project lot for a public GET endpoint from six Dapper queries
 * run over a single SQL connection. The lot id is first resolved to one project commit id, which
 * drives the main join query and the partner organization, partner scientist and team scientist
 * queries; the result query filters on the lot id itself. Linked organization, program,
 * competition and result lots count only through commits whose state is OnRevision or HasRevision.
 * Every table name in the SQL is a model class name, so renaming a model class changes the table
 * the query reads.
 */
using Dapper;
using LanriZa.CompetitionModule.Models;
using LanriZa.Infrastructure.Configuration;
using LanriZa.Lots.ProjectModule.Models;
using LanriZa.Nomenclatures.Models;
using LanriZa.OrganizationModule;
using LanriZa.OrganizationModule.Models;
using LanriZa.Portal.Preview.Models.Project;
using LanriZa.Portal.PublicSearch.Services;
using LanriZa.ProgramModule.Models;
using LanriZa.ProjectModule.Models;
using LanriZa.ProjectModule.Nomenclatures.Models;
using LanriZa.ResultModule.Models;
using SqlConnection = SqlClient.SqlConnection;
using System.Linq;
using System.Web.Http;
using AbInfrastructure.Register;
using State = AbInfrastructure.Register.PartState;

namespace LanriZa.Portal.Preview
{
    /// <summary>
    /// Every action in this controller is served under api/Public/ProjectPreview, and the lot id is
    /// appended as a route segment.
    /// </summary>
    [RoutePrefix("api/Public/ProjectPreview")]
    public class ProjectPreviewController : ApiController
    {
        /// <summary>
        /// The injected lot service is used only to turn the requested lot id into the commit id
        /// that the queries filter on.
        /// </summary>
        private readonly IPublicLotService publicLotService;

        public ProjectPreviewController(IPublicLotService publicLotService)
        {
            this.publicLotService = publicLotService;
        }

        /// <summary>
        /// Returns the assembled preview for one project lot, with any linked organization,
        /// financing program and competition, partners, team and results attached.
        /// </summary>
        [HttpGet]
        [Route("{lotId}")]
        public ProjectPreview GetPreview(int lotId)
        {
            // The commit type is passed so the service looks for a project commit of this lot; the
            // id it returns feeds four of the six queries below.
            var actualProjectCommitId = publicLotService.GetActualCommit(lotId, typeof(ProjectCommit));
            // Each part table shares its Id with the owning commit and points to the entity
            // through EntityId. Linked lots are reached by matching a lot id on the entity to a
            // commit's LotId. Placeholders {0}..{32} must stay in step with the 33 format
            // arguments, and the tables must stay in the same order as the type array below; for
            // example {6} and {7} are the two allowed organization commit states, and {11}
            // excludes deleted financing parts.
            string query = string.Format(
            @"select * from {0} pc
                left join {1} pl on pc.LotId = pl.Id
                left join {2} pbp on pc.Id = pbp.Id
                left join {3} pb on pbp.EntityId = pb.Id
                left join {4} pt on pb.ProjectTypeId = pt.Id
                left join {5} oc on pb.OrganizationLotId = oc.LotId and
                          (oc.State = {6} or 
                           oc.State = {7})
                left join {8} obp on oc.Id = obp.Id
                left join {9} ob on obp.EntityId = ob.Id
                left join {10} fip on pc.Id = fip.Id and fip.State <> {11}
                left join {12} fi on fip.EntityId = fi.Id
                left join {13} ppc on fi.ProgramLotPrimaryFinancingId = ppc.LotId and
                          (ppc.State = {14} or 
                           ppc.State = {15})
                left join {16} ppbp on ppc.Id = ppbp.Id 
                left join {17} ppb on ppbp.EntityId = ppb.Id
                left join {18} pcc on fi.CompetitionLotPrimaryFinancingId = pcc.LotId and
                          (pcc.State = {19} or 
                           pcc.State = {20})                
                left join {21} pcbp on pcc.Id = pcbp.Id
                left join {22} pcb on pcbp.EntityId = pcb.Id
                left join {23} apc on fi.ProgramLotAdditionalFinancingId = apc.LotId and
                          (apc.State = {24} or 
                           apc.State = {25})
                left join {26} apbp on apc.Id = apbp.Id 
                left join {27} apb on apbp.EntityId = apb.Id
                left join {28} acc on fi.CompetitionLotAdditionalFinancingId = acc.LotId and
                          (acc.State = {29} or 
                           acc.State = {30})
                left join {31} acbp on acc.Id = acbp.Id
                left join {32} acb on acbp.EntityId = acb.Id
                where pc.Id = @commitId"
                , typeof(ProjectCommit).Name, typeof(ProjectLot).Name, typeof(ProjectBasicPart).Name,
                typeof(ProjectBasic).Name, typeof(ProjectType).Name, typeof(OrganizationCommit).Name,
                (int)CommitState.OnRevision, (int)CommitState.HasRevision, typeof(OrganizationBasicPart).Name,
                typeof(OrganizationBasic).Name, typeof(ProjectFinancingInformationPart).Name, (int)State.Deleted,
                typeof(ProjectFinancingInformation).Name, typeof(ProgramCommit).Name,
                (int)CommitState.OnRevision, (int)CommitState.HasRevision, typeof(ProgramBasicPart).Name,
                typeof(ProgramBasic).Name, typeof(CompetitionCommit).Name,
                (int)CommitState.OnRevision, (int)CommitState.HasRevision, typeof(CompetitionBasicPart).Name,
                typeof(CompetitionBasic).Name, typeof(ProgramCommit).Name,
                (int)CommitState.OnRevision, (int)CommitState.HasRevision, typeof(ProgramBasicPart).Name,
                typeof(ProgramBasic).Name, typeof(CompetitionCommit).Name,
                (int)CommitState.OnRevision, (int)CommitState.HasRevision, typeof(CompetitionBasicPart).Name,
                typeof(CompetitionBasic).Name);

            // The connection is disposed when the block ends, and Dapper opens and closes it
            // around each query, so all six queries share it in sequence.
            using (var con =
                   new SqlConnection(ConfigurationProvider.Configuration.MainDbConnectionString))
            {
                // Dapper splits each row into 22 objects at every column named Id, so the type
                // array must list the joined tables in SELECT order. Single requires exactly one
                // row for the commit id; zero rows or several rows, for example from several
                // non-deleted financing parts, throw InvalidOperationException.
                var projectPreview = con.Query(query, new[]
                {
                    typeof(ProjectCommit), typeof(ProjectLot), typeof(ProjectBasicPart), typeof(ProjectBasic),
                    typeof(ProjectType), typeof(OrganizationCommit), typeof(OrganizationBasicPart),
                    typeof(OrganizationBasic), typeof(ProjectFinancingInformationPart),
                    typeof(ProjectFinancingInformation), typeof(ProgramCommit),
                    typeof(ProgramBasicPart), typeof(ProgramBasic), typeof(CompetitionCommit),
                    typeof(CompetitionBasicPart), typeof(CompetitionBasic), typeof(ProgramCommit),
                    typeof(ProgramBasicPart), typeof(ProgramBasic), typeof(CompetitionCommit),
                    typeof(CompetitionBasicPart), typeof(CompetitionBasic)
                }, (objects) =>
                {
                    // Indexes follow the type array: 1 is ProjectLot and 3 is ProjectBasic. Index
                    // 10 is the first ProgramCommit, the primary financing program, and 16 is the
                    // second, the additional financing program. Commit and part slots that are not
                    // read here still mark where columns split.
                    ProjectLot projectLot = objects[1] as ProjectLot;
                    ProjectBasic projectBasic = objects[3] as ProjectBasic;
                    ProjectType projectType = objects[4] as ProjectType;
                    OrganizationCommit organizationCommit = objects[5] as OrganizationCommit;
                    OrganizationBasic organizationBasic = objects[7] as OrganizationBasic;
                    ProjectFinancingInformation projectFinancingInformation = objects[9] as ProjectFinancingInformation;
                    ProgramCommit programCommit = objects[10] as ProgramCommit;
                    ProgramBasic mainFinancingProgramBasic = objects[12] as ProgramBasic;
                    CompetitionCommit competitionCommit = objects[13] as CompetitionCommit;
                    CompetitionBasic mainFinancingCompetitionBasic = objects[15] as CompetitionBasic;
                    ProgramCommit additionalProgramCommit = objects[16] as ProgramCommit;
                    ProgramBasic additionalFinancingProgramBasic = objects[18] as ProgramBasic;
                    CompetitionCommit additionalCompetitionCommit = objects[19] as CompetitionCommit;
                    CompetitionBasic additionalFinancingCompetitionBasic = objects[21] as CompetitionBasic;

                    // Each row becomes a new preview, so nothing is shared between rows.
                    ProjectPreview preview = new ProjectPreview();
                    ProjectBasicPreview projectBasicPreview = new ProjectBasicPreview();
                    projectBasicPreview.ProjectLotNumber = projectLot.Number;
                    // The joined project type is attached to the basic entity only when a basic
                    // row was found, because with the left join both may be null.
                    if (projectBasic != null)
                    {
                        projectBasic.ProjectType = projectType;
                    }
                    projectBasicPreview.ProjectBasic = projectBasic;
                    // A null organization commit means no organization commit of the linked lot
                    // was in an allowed state, so the organization lot id and basic data stay
                    // unset.
                    if (organizationCommit != null)
                    {
                        projectBasicPreview.OrganizationLotId = organizationCommit.LotId;
                        projectBasicPreview.OrganizationBasic = organizationBasic;
                    }

                    preview.ProjectBasicPreview = projectBasicPreview;

                    // The financing information is assigned even when null. Each of the four
                    // linked lots below is filled only when its commit matched.
                    ProjectFinancingInformationPreview projectFinancingInformationPreview =
                        new ProjectFinancingInformationPreview();
                    projectFinancingInformationPreview.ProjectFinancingInformation = projectFinancingInformation;
                    // Primary program: fi.ProgramLotPrimaryFinancingId joined to a program commit
                    // in state OnRevision or HasRevision.
                    if (programCommit != null)
                    {
                        projectFinancingInformationPreview.MainFinancingProgramLotId = programCommit.LotId;
                        projectFinancingInformationPreview.MainFinancingProgramBasic = mainFinancingProgramBasic;
                    }

                    // Primary competition, from fi.CompetitionLotPrimaryFinancingId and read from
                    // objects 13 and 15.
                    if (competitionCommit != null)
                    {
                        projectFinancingInformationPreview.MainFinancingCompetitionLotId = competitionCommit.LotId;
                        projectFinancingInformationPreview.MainFinancingCompetitionBasic = mainFinancingCompetitionBasic;
                    }

                    // Additional program, from fi.ProgramLotAdditionalFinancingId; these come from
                    // the second set of program columns, objects 16 and 18.
                    if (additionalProgramCommit != null)
                    {
                        projectFinancingInformationPreview.AdditionalFinancingProgramLotId =
                            additionalProgramCommit.LotId;
                        projectFinancingInformationPreview.AdditionalFinancingProgramBasic =
                            additionalFinancingProgramBasic;
                    }

                    // Additional competition, from fi.CompetitionLotAdditionalFinancingId, objects
                    // 19 and 21.
                    if (additionalCompetitionCommit != null)
                    {
                        projectFinancingInformationPreview.AdditionalFinancingCompetitionLotId =
                            additionalCompetitionCommit.LotId;
                        projectFinancingInformationPreview.AdditionalFinancingCompetitionBasic =
                            additionalFinancingCompetitionBasic;
                    }

                    preview.ProjectFinancingInformationPreview = projectFinancingInformationPreview;

                    return preview;
                }, param: new { commitId = actualProjectCommitId }).Single();

                // Research areas hang off the project basic entity rather than the commit, so this
                // query filters on the basic entity's Id.
                string researchAreaQuery = string.Format(
                    @"select * from {0} pra
                        left join {1} ra on pra.ResearchAreaId = ra.Id
                        where pra.ProjectBasicId = @projectBasicId",
                    typeof(ProjectResearchArea).Name, typeof(ResearchArea).Name);

                // Each project research area row is split at the ResearchArea Id and gets its area
                // attached. The area can be null when no area row matches.
                var projectResearchAreas = con.Query<ProjectResearchArea, ResearchArea, ProjectResearchArea>(
                    researchAreaQuery,
                    (projectResearchArea, researchArea) =>
                    {
                        projectResearchArea.ResearchArea = researchArea;
                        return projectResearchArea;
                    }, param: new { projectBasicId = projectPreview.ProjectBasicPreview.ProjectBasic.Id });

                // This line and the parameter above read ProjectBasic.Id, so the main query must
                // have found a basic entity for this commit.
                projectPreview.ProjectBasicPreview.ProjectBasic.ProjectResearchAreas = projectResearchAreas.ToList();

                // Partners that are not deleted are kept when either their organization lot has a
                // commit in an allowed state or they have no organization lot at all. Because the
                // state test sits in WHERE, a partner whose organization lot has no such commit is
                // dropped entirely rather than returned without organization data.
                string projectPartnerOrganizationQuery = string.Format(
                    @"select * from {0} pop
                   join {1} po on pop.EntityId = po.Id
                   left join {2} oc on po.OrganizationLotId = oc.LotId
                   left join {3} obp on oc.Id = obp.Id
                   left join {4} ob on obp.EntityId = ob.Id
                   where commitId = @commitId and pop.State <> {5} and
                         ((oc.State = {6} or oc.State = {7}) or (po.OrganizationLotId is null))",
                    typeof(ProjectPartnerOrganizationPart).Name, typeof(ProjectPartnerOrganization).Name,
                    typeof(OrganizationCommit).Name, typeof(OrganizationBasicPart).Name, typeof(OrganizationBasic).Name,
                    (int)State.Deleted, (int)CommitState.OnRevision, (int)CommitState.HasRevision);

                // The part type is mapped only to mark the column split. Each row yields one
                // partner preview, with organization details added only when an organization
                // commit matched.
                var projectPartnerOrganizationPreviews = con
                    .Query<ProjectPartnerOrganizationPart, ProjectPartnerOrganization, OrganizationCommit,
                        OrganizationBasicPart, OrganizationBasic,
                        ProjectPartnerOrganizationPreview>(projectPartnerOrganizationQuery,
                        (projectPartnerOrganizationPart, projectPartnerOrganization,
                            organizationCommit, organizationBasicPart, organizationBasic) =>
                        {
                            ProjectPartnerOrganizationPreview projectPartnerOrganizationPreview =
                                new ProjectPartnerOrganizationPreview();
                            projectPartnerOrganizationPreview.ProjectPartnerOrganization =
                                projectPartnerOrganization;
                            if (organizationCommit != null)
                            {
                                projectPartnerOrganizationPreview.OrganizationLotId =
                                    organizationCommit.LotId;
                                projectPartnerOrganizationPreview.OrganizationBasic = organizationBasic;
                            }

                            return projectPartnerOrganizationPreview;
                        }, param: new { commitId = actualProjectCommitId });

                projectPreview.ProjectPartnerOrganizationPreviews = projectPartnerOrganizationPreviews;

                // Partner scientists and team scientists use the same shape: the part rows of this
                // commit, excluding deleted ones, inner-joined to the entity through EntityId.
                string projectPartnerScientistQuery = string.Format(
                    @"select * from {0} pop
                   join {1} po on pop.EntityId = po.Id
                   where commitId = @commitId and pop.State <> {2}",
                    typeof(ProjectPartnerScientistPart).Name, typeof(ProjectPartnerScientist).Name,
                    (int)State.Deleted);

                // Only the scientist entity is kept; the part object serves as the first split
                // segment.
                var projectPartnerScientistPreviews = con
                    .Query<ProjectPartnerScientistPart, ProjectPartnerScientist,
                        ProjectPartnerScientistPreview>(projectPartnerScientistQuery,
                        (projectPartnerScientistPart, projectPartnerScientist) =>
                        {
                            return new ProjectPartnerScientistPreview()
                            {
                                ProjectPartnerScientist = projectPartnerScientist
                            };
                        }, param: new { commitId = actualProjectCommitId });

                projectPreview.ProjectPartnerScientistPreviews = projectPartnerScientistPreviews;

                // Same filter as the partner scientist query, applied to the team scientist part
                // and entity tables.
                string projectTeamScientistQuery = string.Format(
                    @"select * from {0} pop
                   join {1} po on pop.EntityId = po.Id
                   where commitId = @commitId and pop.State <> {2}",
                    typeof(ProjectTeamScientistPart).Name, typeof(ProjectTeamScientist).Name,
                    (int)State.Deleted);

                var projectTeamScientistPreviews = con
                    .Query<ProjectTeamScientistPart, ProjectTeamScientist, ProjectTeamScientistPreview>
                    (projectTeamScientistQuery,
                        (projectTeamScientistPart, projectTeamScientist) =>
                        {
                            return new ProjectTeamScientistPreview()
                            {
                                ProjectTeamScientist = projectTeamScientist
                            };
                        }, param: new { commitId = actualProjectCommitId });

                projectPreview.ProjectTeamScientistPreviews = projectTeamScientistPreviews;

                // Results are matched by the project lot id, not the commit id. The WHERE clause
                // on rb and rc turns both left joins into required matches, so only results with a
                // basic entity and an allowed commit state appear.
                string resultQuery = string.Format(
                    @"select * from {0} rc
                   left join {1} rbp on rc.Id = rbp.Id
                   left join {2} rb on rbp.EntityId = rb.Id
                   where rb.projectLotId = @lotId and
                         (rc.State = {3} or 
                          rc.State = {4})",
                    typeof(ResultCommit).Name, typeof(ResultBasicPart).Name, typeof(ResultBasic).Name,
                    (int)CommitState.OnRevision, (int)CommitState.HasRevision);

                // Each matching result commit yields one preview holding the result's lot id and
                // basic entity.
                var projectResultPreviews = con.Query<ResultCommit, ResultBasicPart, ResultBasic, ProjectResultPreview>
                (resultQuery, (resultCommit, resultBasicPart, resultBasic) =>
                {
                    return new ProjectResultPreview
                    {
                        ResultLotId = resultCommit.LotId,
                        ResultBasic = resultBasic
                    };
                }, param: new { lotId = lotId });

                // The result previews are materialized into a list here, while the partner and
                // team sequences above are assigned as Dapper returned them.
                projectPreview.ProjectResultPreviews = projectResultPreviews.ToList();

                // The returned preview holds every collection gathered above, and the connection
                // is disposed on exit.
                return projectPreview;
            }
        }
    }
}
