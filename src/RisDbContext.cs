/*
 * Defines the Entity Framework 6 context through which the application reads and writes its data.
 * Each public DbSet property exposes one entity type, grouped by module in regions, and the
 * context inherits the rest of its behaviour from ExtendedDbContext. Many modules share the same
 * shape: a Lot set, a Commit set, and pairs of sets for an entity and its matching Part type. Both
 * constructors hand a connection value to the base and then switch off database initialization for
 * this context type, so the schema is expected to exist already rather than being created by the
 * context.
 */
using System.Data.Entity;
using AbInfrastructure.EntityData;
using Autofac;
using LanriZa.AuthorizedRepresentative.GroupModificationModule.Models;
using LanriZa.AuthorizedRepresentative.Models;
using LanriZa.CompetitionModule.Models;
using LanriZa.ComplexModule.Models;
using LanriZa.EvaluationModule.Models;
using LanriZa.EvaluationModule.Nomenclatures.Models;
using LanriZa.Ems.Models;
using LanriZa.FinancedOrganizationModule.Models;
using LanriZa.FinancedOrganizationModule.Models.Parts;
using LanriZa.FinancedPersonModule.Models;
using LanriZa.FinancingOrganizationModule.Models;
using LanriZa.FinancingOrganizationModule.Models.Parts;
using LanriZa.Infrastructure;
using LanriZa.Infrastructure.Configuration;
using LanriZa.Infrastructure.DocumentTemplate;
using LanriZa.Infrastructure.EmailSender;
using LanriZa.IndicatorsModule.Models;
using LanriZa.IndicatorsModule.Nomenclatures;
using LanriZa.Lots.ComplexModule.Models;
using LanriZa.Lots.FinancedOrganizationModule.Models;
using LanriZa.Lots.FinancedPersonModule.Models;
using LanriZa.Lots.FinancingOrganizationModule.Models;
using LanriZa.Lots.OrganizationModule.Models.Parts;
using LanriZa.Lots.ScientistModule.Models;
using LanriZa.ActionWorkflows.Models;
using LanriZa.Nomenclatures;
using LanriZa.OrganizationModule;
using LanriZa.OrganizationModule.Models;
using LanriZa.Portal.Application.Models;
using LanriZa.ProgramModule.Models;
using LanriZa.ProjectModule.Models;
using LanriZa.ProjectModule.Nomenclatures.Models;
using LanriZa.PurposeModule.Models;
using LanriZa.ResultModule.Models;
using LanriZa.RisNews;
using LanriZa.ScientistModule;
using LanriZa.ScientistModule.Models;
using LanriZa.UserAddress;

namespace LanriZa
{
    /// <summary>
    /// Every DbSet here is public with a setter, so the EF6 DbContext constructor discovers and
    /// fills each of them when an instance is created, and their entity types form the model.
    /// Adding a property adds a type to the model. With initialization switched off, nothing
    /// creates its table, so the database must already hold a matching one or queries against the
    /// set fail.
    /// </summary>
    public class RisDbContext : ExtendedDbContext
    {
        public DbSet<ActionWorkflow> ActionWorkflows { get; set; }

        #region Organization

        #region Lots

        /// <summary>
        /// The LotUser sets for the financed-organization, financing-organization, financed-person,
        /// scientist and complex modules are declared here, inside the Organization region, not
        /// beside those modules' own Lot sets further down.
        /// </summary>
        public DbSet<OrganizationLot> OrganizationLots { get; set; }
        public DbSet<OrganizationCommit> OrganizationCommits { get; set; }
        public DbSet<OrganizationLotUser> OrganizationLotUsers { get; set; }
        public DbSet<FinancedOrganizationLotUser> FinancedOrganizationLotUsers { get; set; }
        public DbSet<FinancingOrganizationLotUser> FinancingOrganizationLotUsers { get; set; }
        public DbSet<FinancedPersonLotUser> FinancedPersonLotUsers { get; set; }
        public DbSet<ScientistLotUser> ScientistLotUsers { get; set; }
        public DbSet<ComplexLotUser> ComplexLotUsers { get; set; }

        #endregion

        #region Parts

        /// <summary>
        /// These are the organization entity types themselves. Their Part counterparts, such as
        /// OrganizationBasicPart, are declared later under the Orgnization region, so each entity
        /// and Part pair is split across two regions.
        /// </summary>
        public DbSet<OrganizationBasic> OrganizationBasics { get; set; }
        public DbSet<OrganizationCorrespondence> OrganizationCorrespondences { get; set; }
        public DbSet<OrganizationOther> OrganizationOthers { get; set; }
        public DbSet<OrganizationAdditional> OrganizationAdditionals { get; set; }
        public DbSet<Equipment> Equipments { get; set; }
        public DbSet<OrganizationManager> OrganizationManagers { get; set; }
        public DbSet<OrganizationSpeciality> OrganizationSpecialities { get; set; }
        public DbSet<OrganizationAccreditedResearchArea> OrganizationAccreditedResearchAreas { get; set; }
        public DbSet<OrganizationSupportStaff> OrganizationSupportStaffs { get; set; }

        #endregion

        #region Counters

        public DbSet<ResearchAreaSpecialityCounter> ResearchAreaSpecialityCounters { get; set; }

        #endregion

        #region Nomenclatures

        public DbSet<FundingType> FundingTypes { get; set; }
        public DbSet<KidCode> KidCodes { get; set; }
        public DbSet<ManagementType> ManagementTypes { get; set; }
        public DbSet<OrganizationType> OrganizationTypes { get; set; }
        public DbSet<OwnershipType> OwnershipTypes { get; set; }

        #endregion

        #endregion

        #region Scientist Module

        #region Lots

        /// <summary>
        /// Besides the scientist Lot and Commit sets, this region holds LanguageSkills and
        /// Publications, whose Part sets are declared in the later ScientistModule region.
        /// </summary>
        public DbSet<ScientistLot> ScientistLots { get; set; }
        public DbSet<ScientistCommit> ScientistCommits { get; set; }
        public DbSet<LanguageSkill> LanguageSkills { get; set; }
        public DbSet<Publication> Publications { get; set; }

        #endregion

        #region Parts

        /// <summary>
        /// ScientistCorrespondencePart and ScientistHonorableTitlePart sit next to their entities
        /// here. The Part sets for ScientistBasic, ScientistOther, ScientistAcademicRank and
        /// ScientistAcademicTitle are declared in the later ScientistModule region instead.
        /// </summary>
        public DbSet<ScientistBasic> ScientistBasics { get; set; }
        public DbSet<ScientistOther> ScientistOthers { get; set; }
        public DbSet<ScientistAcademicRank> ScientistAcademicRanks { get; set; }
        public DbSet<ScientistAcademicTitle> ScientistAcademicTitles { get; set; }
        public DbSet<ScientistCorrespondence> ScientistCorrespondences { get; set; }
        public DbSet<ScientistCorrespondencePart> ScientistCorrespondenceParts { get; set; }
        public DbSet<ScientistHonorableTitle> ScientistHonorableTitles { get; set; }
        public DbSet<ScientistHonorableTitlePart> ScientistHonorableTitleParts { get; set; }

        #endregion

        #region Nomenclatures

        public DbSet<AcademicTitle> AcademicTitles { get; set; }
        public DbSet<AcademicRank> AcademicRanks { get; set; }
        public DbSet<Gender> Genders { get; set; }
        public DbSet<LanguageSkillLevel> LanguageSkillLevels { get; set; }
        public DbSet<PublicationType> PublicationTypes { get; set; }

        #endregion

        #endregion

        #region Core

        /// <summary>
        /// Core sets are not placed inside any single module's region and are declared once for the
        /// whole context, so every module that refers to these types shares the same sets.
        /// </summary>
        public DbSet<Speciality> Specialities { get; set; }
        public DbSet<SpecialityHistory> SpecialityHistories { get; set; }
        public DbSet<Country> Countries { get; set; }
        public DbSet<Language> Languages { get; set; }
        public DbSet<District> Districts { get; set; }
        public DbSet<Municipality> Municipalities { get; set; }
        public DbSet<Settlement> Settlements { get; set; }
        public DbSet<NationalStatisticalInstitute> NationalStatisticalInstitutes { get; set; }
        public DbSet<NsiEducationalQualification> NsiEducationalQualifications { get; set; }
        public DbSet<EducationalQualification> EducationalQualifications { get; set; }
        public DbSet<EducationalForm> EducationalForms { get; set; }

        #endregion

        #region Orgnization

        /// <summary>
        /// Part sets for the organization entities from the first Organization region.
        /// OrganizationFinancingInformation and OrganizationProgramInterest differ: each keeps its
        /// entity set and its Part set side by side here.
        /// </summary>
        public DbSet<OrganizationBasicPart> OrganizationBasicParts { get; set; }
        public DbSet<OrganizationSpecialityPart> OrganizationSpecialityParts { get; set; }
        public DbSet<OrganizationAccreditedResearchAreaPart> OrganizationAccreditedResearchAreaParts { get; set; }
        public DbSet<OrganizationSupportStaffPart> OrganizationSupportStaffParts { get; set; }
        public DbSet<OrganizationCorrespondencePart> OrganizationCorrespondenceParts { get; set; }
        public DbSet<OrganizationOtherPart> OrganizationOtherParts { get; set; }
        public DbSet<OrganizationAdditionalPart> OrganizationAdditionalParts { get; set; }
        public DbSet<EquipmentPart> EquipmentParts { get; set; }
        public DbSet<OrganizationManagerPart> OrganizationManagerParts { get; set; }
        
        #region OrganizationFinancingInformation

        public DbSet<OrganizationFinancingInformation> OrganizationFinancingInformations { get; set; }
        public DbSet<OrganizationFinancingInformationPart> OrganizationFinancingInformationParts { get; set; }

        #endregion OrganizationFinancingInformation
        
        public DbSet<OrganizationProgramInterest> OrganizationProgramInterests { get; set; }
        public DbSet<OrganizationProgramInterestPart> OrganizationProgramInterestParts { get; set; }

        #endregion

        #region ScientistModule

        /// <summary>
        /// These are the remaining scientist Part sets. LanguageSkillPart and PublicationPart pair
        /// with the LanguageSkills and Publications sets in the Scientist Lots region, and the
        /// other four pair with the scientist Parts region.
        /// </summary>
        public DbSet<LanguageSkillPart> LanguageSkillParts { get; set; }
        public DbSet<PublicationPart> PublicationParts { get; set; }
        public DbSet<ScientistBasicPart> ScientistBasicParts { get; set; }
        public DbSet<ScientistOtherPart> ScientistOtherParts { get; set; }
        public DbSet<ScientistAcademicRankPart> ScientistAcademicRankParts { get; set; }
        public DbSet<ScientistAcademicTitlePart> ScientistAcademicTitleParts { get; set; }

        #endregion
        

        #region PurposeModule

        /// <summary>
        /// From this module on, each region declares its Lot and Commit sets first, then each
        /// entity set directly followed by its Part set, instead of splitting entities and Parts
        /// across regions as above.
        /// </summary>
        public DbSet<PurposeLot> PurposeLots { get; set; }
        public DbSet<PurposeCommit> PurposeCommits { get; set; }
        public DbSet<PurposeBasic> PurposeBasics { get; set; }
        public DbSet<PurposeBasicPart> PurposeBasicParts { get; set; }
        public DbSet<PurposeFinancingInformation> PurposeFinancingInformations { get; set; }
        public DbSet<PurposeFinancingInformationPart> PurposeFinancingInformationParts { get; set; }

        #endregion

        #region ResultsModule

        public DbSet<ResultLot> ResultLots { get; set; }
        public DbSet<ResultCommit> ResultCommits { get; set; }
        public DbSet<ResultBasic> ResultBasics { get; set; }
        public DbSet<ResultBasicPart> ResultBasicParts { get; set; }
        public DbSet<ResultAuthor> ResultAuthors { get; set; }
        public DbSet<ResultAuthorPart> ResultAuthorParts { get; set; }
        public DbSet<ResultData> ResultDatas { get; set; }
        public DbSet<ResultDataPart> ResultDataParts { get; set; }

        #endregion

        #region ProjectModule

        /// <summary>
        /// The set of ProjectPartnerOrganization entities is named in the singular, unlike its
        /// neighbours. Code elsewhere reaches it by that exact property name, so renaming it
        /// changes every caller.
        /// </summary>
        public DbSet<ProjectLot> ProjectLots { get; set; }
        public DbSet<ProjectCommit> ProjectCommits { get; set; }
        public DbSet<ProjectBasic> ProjectBasics { get; set; }
        public DbSet<ProjectBasicPart> ProjectBasicParts { get; set; }
        public DbSet<ProjectPartnerOrganization> ProjectPartnerOrganization { get; set; }
        public DbSet<ProjectPartnerOrganizationPart> ProjectPartnerOrganizationParts { get; set; }
        public DbSet<ProjectPartnerScientist> ProjectPartnerScientists { get; set; }
        public DbSet<ProjectPartnerScientistPart> ProjectPartnerScientistParts { get; set; }
        public DbSet<ProjectTeamScientist> ProjectTeamScientists { get; set; }
        public DbSet<ProjectTeamScientistPart> ProjectTeamScientistParts { get; set; }
        public DbSet<ProjectFinancingInformation> ProjectFinancingInformations { get; set; }
        public DbSet<ProjectFinancingInformationPart> ProjectFinancingInformationParts { get; set; }

        #region Nomenclatures

        /// <summary>
        /// ProjectTypes is the only nomenclature set of the project module and is nested inside the
        /// ProjectModule region rather than in a shared nomenclature region.
        /// </summary>
        public DbSet<ProjectType> ProjectTypes { get; set; }

        #endregion

        #endregion

        #region ProgramModule

        public DbSet<ProgramLot> ProgramLots { get; set; }
        public DbSet<ProgramCommit> ProgramCommits { get; set; }
        public DbSet<ProgramBasic> ProgramBasics { get; set; }
        public DbSet<ProgramBasicPart> ProgramBasicParts { get; set; }
        public DbSet<ProgramPriority> ProgramPriorities { get; set; }
        public DbSet<ProgramPriorityPart> ProgramPriorityParts { get; set; }
        public DbSet<ProgramPurpose> ProgramPurposes { get; set; }
        public DbSet<ProgramPurposePart> ProgramPurposeParts { get; set; }

        #endregion

        #region FinancingOrganizationModule
        /// <summary>
        /// Each financing-organization entity set is followed by its Part set, including the
        /// OtherContestant pair that no other organization module declares.
        /// </summary>
        public DbSet<FinancingOrganizationLot> FinancingOrganizationLots { get; set; }
        public DbSet<FinancingOrganizationCommit> FinancingOrganizationCommits { get; set; }
        public DbSet<FinancingOrganizationBasic> FinancingOrganizationBasics { get; set; }
        public DbSet<FinancingOrganizationBasicPart> FinancingOrganizationBasicParts { get; set; }
        public DbSet<FinancingOrganizationCorrespondence> FinancingOrganizationCorrespondences { get; set; }
        public DbSet<FinancingOrganizationCorrespondencePart> FinancingOrganizationCorrespondenceParts { get; set; }
        public DbSet<FinancingOrganizationOther> FinancingOrganizationOthers { get; set; }
        public DbSet<FinancingOrganizationOtherPart> FinancingOrganizationOtherParts { get; set; }
        public DbSet<FinancingOrganizationManager> FinancingOrganizationManagers { get; set; }
        public DbSet<FinancingOrganizationManagerPart> FinancingOrganizationManagerParts { get; set; }
        public DbSet<FinancingOrganizationOtherContestant> FinancingOrganizationOtherContestants { get; set; }
        public DbSet<FinancingOrganizationOtherContestantPart> FinancingOrganizationOtherContestantParts { get; set; }

        #endregion

        #region FinancedOrganizationModule

        /// <summary>
        /// Same Lot, Commit and entity/Part layout as the financing-organization module.
        /// FinancedOrganizationFinancing takes the place of the OtherContestant pair.
        /// </summary>
        public DbSet<FinancedOrganizationLot> FinancedOrganizationLots { get; set; }
        public DbSet<FinancedOrganizationCommit> FinancedOrganizationCommits { get; set; }
        public DbSet<FinancedOrganizationBasic> FinancedOrganizationBasics { get; set; }
        public DbSet<FinancedOrganizationBasicPart> FinancedOrganizationBasicParts { get; set; }
        public DbSet<FinancedOrganizationCorrespondence> FinancedOrganizationCorrespondences { get; set; }
        public DbSet<FinancedOrganizationCorrespondencePart> FinancedOrganizationCorrespondenceParts { get; set; }
        public DbSet<FinancedOrganizationOther> FinancedOrganizationOthers { get; set; }
        public DbSet<FinancedOrganizationOtherPart> FinancedOrganizationOtherParts { get; set; }
        public DbSet<FinancedOrganizationManager> FinancedOrganizationManagers { get; set; }
        public DbSet<FinancedOrganizationManagerPart> FinancedOrganizationManagerParts { get; set; }
        public DbSet<FinancedOrganizationFinancing> FinancedOrganizationFinancings { get; set; }
        public DbSet<FinancedOrganizationFinancingPart> FinancedOrganizationFinancingParts { get; set; }
        
        #endregion

        #region AuthorizedRepresentative
        
        /// <summary>
        /// ActiveUserCodes is the only set in this region. The group-modification sets for
        /// authorized representatives are declared later, under
        /// AuthorizedRepresentativeModification.
        /// </summary>
        public DbSet<ActiveUserCode> ActiveUserCodes { get; set; }
        
        #endregion
        
        #region CompetitionModule

        /// <summary>
        /// The CompetitionLot property is named in the singular, like ProjectPartnerOrganization.
        /// CompetitionStatusApprovalDate and CompetitionAssistanceDistribution are the two
        /// competition sets with no Part set beside them.
        /// </summary>
        public DbSet<CompetitionLot> CompetitionLot { get; set; }
        public DbSet<CompetitionCommit> CompetitionCommits { get; set; }
        public DbSet<CompetitionBasic> CompetitionBasics { get; set; }
        public DbSet<CompetitionBasicPart> CompetitionBasicParts { get; set; }
        public DbSet<CompetitionApplication> CompetitionApplications { get; set; }
        public DbSet<CompetitionApplicationPart> CompetitionApplicationParts { get; set; }
        public DbSet<CompetitionStatus> CompetitionStatuses { get; set; }
        public DbSet<CompetitionStatusPart> CompetitionStatusParts { get; set; }
        public DbSet<CompetitionStatusApprovalDate> CompetitionStatusApprovalDates { get; set; }
        public DbSet<CompetitionAssistance> CompetitionAssistances { get; set; }
        public DbSet<CompetitionAssistancePart> CompetitionAssistanceParts { get; set; }
        public DbSet<CompetitionAssistanceDistribution> CompetitionAssistanceDistributions { get; set; }
        public DbSet<CompetitionPerson> CompetitionPersons { get; set; }
        public DbSet<CompetitionPersonPart> CompetitionPersonParts { get; set; }

        #endregion

        #region FinancedPersonModule

        /// <summary>
        /// Financed-person sets follow the same order as the other financed modules: Lot and
        /// Commit, then Basic, Correspondence, Financing and Other, each followed by its Part set.
        /// </summary>
        public DbSet<FinancedPersonLot> FinancedPersonLots { get; set; }
        public DbSet<FinancedPersonCommit> FinancedPersonCommits { get; set; }
        public DbSet<FinancedPersonBasic> 
            FinancedPersonBasics { get; set; }
        public DbSet<FinancedPersonBasicPart> FinancedPersonBasicParts { get; set; }
        public DbSet<FinancedPersonCorrespondence> FinancedPersonCorrespondences { get; set; }
        public DbSet<FinancedPersonCorrespondencePart> FinancedPersonCorrespondenceParts { get; set; }
        public DbSet<FinancedPersonFinancing> FinancedPersonFinancings { get; set; }
        public DbSet<FinancedPersonFinancingPart> FinancedPersonFinancingParts { get; set; }
        public DbSet<FinancedPersonOther> FinancedPersonOthers { get; set; }
        public DbSet<FinancedPersonOtherPart> FinancedPersonOtherParts { get; set; }

        #endregion

        #region News

        /// <summary>
        /// The property has the same name as its entity type. In the type argument, C# resolves the
        /// name to the type, and member access on the context resolves it to this property, so both
        /// can keep the name.
        /// </summary>
        public DbSet<News> News { get; set; }

        #endregion

        #region ComplexModule

        /// <summary>
        /// Complex module sets follow the Lot, Commit and entity/Part layout. Its nomenclature set
        /// is declared inline at the end of the region rather than in a nested Nomenclatures
        /// region.
        /// </summary>
        public DbSet<ComplexLot> ComplexLots { get; set; }
        public DbSet<ComplexCommit> ComplexCommits { get; set; }
        public DbSet<ComplexBasic> ComplexBasics { get; set; }
        public DbSet<ComplexBasicPart> ComplexBasicParts { get; set; }
        public DbSet<ComplexCorrespondence> ComplexCorrespondences { get; set; }
        public DbSet<ComplexCorrespondencePart> ComplexCorrespondenceParts { get; set; }
        public DbSet<ComplexOrganization> ComplexOrganizations { get; set; }
        public DbSet<ComplexOrganizationPart> ComplexOrganizationParts { get; set; }
        /// <summary>
        /// The type is written with its namespace so that the reference resolves to that
        /// namespace's Category, whatever other Category types the imported namespaces might bring
        /// in.
        /// </summary>
        public DbSet<ComplexModule.Nomenclatures.Models.Category> Categories { get; set; }

        #endregion

        #region UserAddresses

        /// <summary>
        /// The qualifier is required. Inside namespace LanriZa, a bare UserAddress first finds the
        /// namespace LanriZa.UserAddress, which cannot be used as a type argument, so the class
        /// must be named through its namespace.
        /// </summary>
        public DbSet<UserAddress.UserAddress> UserAddresses { get; set; }

        #endregion

        #region Infractructure

        /// <summary>
        /// The email sets live in this same context as the module data, so email rows are read and
        /// saved through the same connection value the constructors pass to the base.
        /// </summary>
        public DbSet<Email> Emails { get; set; }
        public DbSet<EmailType> EmailTypes { get; set; }
        public DbSet<EmailAddressee> EmailAddressees { get; set; }

        #endregion

        #region Evaluation

        /// <summary>
        /// Evaluation sets have no Part counterparts, unlike the lot-based modules above.
        /// Departments is declared here alongside the evaluation reports.
        /// </summary>
        public DbSet<Department> Departments { get; set; }
        
        public DbSet<EvaluationReport> EvaluationReports { get; set; }
        public DbSet<EvaluationReportBasic> EvaluationReportBasics { get; set; }
        public DbSet<EvaluationIndex> EvaluationIndexes { get; set; }
        
        #region Nomenclatures
        
        /// <summary>
        /// Evaluation nomenclature sets are nested inside the Evaluation region, as the project and
        /// indicator modules do with theirs.
        /// </summary>
        public DbSet<EvaluationIndexType> EvaluationIndexTypes { get; set; }
        public DbSet<EvaluationScienceArea> EvaluationScienceAreas { get; set; }

        #endregion
        
        #endregion Evaluation
        
        #region Document Templates
        
        /// <summary>
        /// DocumentTemplates is the only set of this region and has no Lot, Commit or Part
        /// companions.
        /// </summary>
        public DbSet<DocumentTemplate> DocumentTemplates { get; set; }
        
        #endregion Document Templates

        #region Indicators

        /// <summary>
        /// Indicator reports and indicators, like the evaluation sets, are exposed without Part or
        /// Lot sets.
        /// </summary>
        public DbSet<IndicatorReport> IndicatorReports { get; set; }
        public DbSet<Indicator> Indicators { get; set; }
        
        #region Nomenclatures

        public DbSet<IndicatorType> IndicatorTypes { get; set; }
        
        #endregion

        #endregion

        #region AuthorizedRepresentativeModification

        /// <summary>
        /// These two sets belong to the GroupModificationModule namespace, kept apart from
        /// ActiveUserCodes in the earlier AuthorizedRepresentative region.
        /// </summary>
        public DbSet<GroupModification> GroupModifications { get; set; }
        
        public DbSet<GroupModificationNote> GroupModificationNotes { get; set; }
        
        #endregion

        #region Ems
        
        /// <summary>
        /// Ems link sets. ApplicationCaseLinkUser is kept next to ApplicationCaseLink rather than
        /// with the other LotUser-style sets in the Organization region.
        /// </summary>
        public DbSet<ApplicationCaseLink> ApplicationCaseLinks { get; set; }
        public DbSet<ApplicationCaseLinkUser> ApplicationCaseLinkUsers { get; set; }
        
        #endregion
        
        #region Portals

        #region Application
        
        /// <summary>
        /// The property name pluralizes the first word, ApplicationsWithCode, not the entity type
        /// name as a whole, so callers must use this exact spelling.
        /// </summary>
        public DbSet<ApplicationWithCode> ApplicationsWithCode { get; set; }
        public DbSet<AttachedFile> AttachedFiles { get; set; }
        
        #endregion
        
        #endregion
        
        
        #region Constructors

        /// <summary>
        /// Reads the connection value from ConfigurationProvider each time a context is
        /// constructed. SetInitializer with null turns off EF6 database initialization for
        /// RisDbContext, so EF neither creates the database nor checks the model against it. The
        /// setting is static for the type, so calling it on every construction only repeats it. It
        /// runs before first use, which is when initialization would otherwise happen.
        /// </summary>
        public RisDbContext() : base(ConfigurationProvider.Configuration.MainDbConnectionString)
        {
            Database.SetInitializer<RisDbContext>(null);
        }

        /// <summary>
        /// Identical to the parameterless constructor except that the caller supplies the value
        /// passed to ExtendedDbContext. The initializer is switched off here as well, so whichever
        /// constructor is used first never leaves EF6's default strategy, which creates a missing
        /// database, in effect.
        /// </summary>
        public RisDbContext(string dbConnection) : base(dbConnection)
        {
            Database.SetInitializer<RisDbContext>(null);
        }

        #endregion
    }
}
