using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using AbInfrastructure.Register;
using LanriZa.ComplexModule.Models;
using LanriZa.Ems;
using LanriZa.Ems.Enums;
using LanriZa.Ems.Models;
using LanriZa.FinancedOrganizationModule.Models;
using LanriZa.FinancedOrganizationModule.Models.Parts;
using LanriZa.FinancingOrganizationModule.Models;
using LanriZa.FinancingOrganizationModule.Models.Parts;
using LanriZa.Infrastructure.EmailSender.Services;
using LanriZa.OrganizationModule;
using LanriZa.Portal.Application.Dtos;
using LanriZa.Portal.Application.Enums;
using LanriZa.Portal.Application.Generator;
using LanriZa.Portal.Application.Models;
using LanriZa.ScientistModule;
using Newtonsoft.Json;

namespace LanriZa.Portal.Application
{
    /// <summary>
    /// Applications sent from the portal, kept in the register's own database under a generated
    /// code that is mailed to the applicant. The register later imports an application as a new
    /// lot or declines it.
    /// </summary>
    public class ApplicationService : IApplicationService
    {
        private readonly RisDbContext context;
        private readonly CodeGenerator codeGenerator;
        private readonly CreateEmailService createEmailService;
        private readonly EmsService emsService;

        public ApplicationService(RisDbContext context, CodeGenerator codeGenerator, CreateEmailService createEmailService, EmsService emsService)
        {
            this.context = context;
            this.codeGenerator = codeGenerator;
            this.createEmailService = createEmailService;
            this.emsService = emsService;
        }

        /// <summary>
        /// Stores the application and returns its code. The code is also mailed to the applicant
        /// when the application names an e-mail address.
        /// </summary>
        public string SaveApplicationWithCode(string application)
        {
            var applicationWithCode = GenerateApplicationWithCode(application);

            context.ApplicationsWithCode.Add(applicationWithCode);
            context.SaveChanges();

            if (!string.IsNullOrWhiteSpace(applicationWithCode.CorrespondentEmail))
            {
                createEmailService.CreateApplicationWithCodeSendEmail(applicationWithCode.CorrespondentEmail, applicationWithCode.Code, applicationWithCode.Type.ToString());
            }

            return applicationWithCode.Code;
        }

        /// <summary>
        /// The structured data of the application with this code, or null when there is none.
        /// </summary>
        public string GetByCode(string code)
        {
            return context.ApplicationsWithCode
                          .Where(a => a.Code == code)
                          .Select(a => a.StructuredData)
                          .SingleOrDefault();
        }

        /// <summary>
        /// Builds the record of a portal application (the JSON of a PortalApplication) with a code
        /// no stored application has yet; the applicant's name, identifier and first e-mail
        /// address are copied out for search and mail. The record is not saved here.
        /// </summary>
        public ApplicationWithCode GenerateApplicationWithCode(string application)
        {
            var portalApplication = JsonConvert.DeserializeObject<PortalApplication>(application);
            var applicant = portalApplication.Applicant ?? portalApplication.Representative;

            string code;
            do
            {
                code = codeGenerator.GenerateCode();
            }
            while (context.ApplicationsWithCode.Any(a => a.Code == code));

            return new ApplicationWithCode
            {
                Code = code,
                StructuredData = portalApplication.StructuredData == null ? null : JsonConvert.SerializeObject(portalApplication.StructuredData),
                SubmissionDate = DateTime.Now,
                State = ApplicationState.Unprocessed,
                Type = GetApplicationType(portalApplication.ServiceCode),
                ApplicantName = applicant?.GetCorrespondentName(),
                ApplicantUin = applicant?.GetCorrespondentIdentifier(),
                CorrespondentEmail = new[] { portalApplication.Applicant, portalApplication.Representative }
                    .Where(c => c != null && c.CorrespondentContacts != null)
                    .SelectMany(c => c.CorrespondentContacts)
                    .Select(c => c.Email)
                    .FirstOrDefault(e => !string.IsNullOrWhiteSpace(e)),
                AttachedFiles = portalApplication.AttachedFiles ?? new List<AttachedFile>()
            };
        }

        public ApplicationWithCode DeclineApplication(int id)
        {
            var application = context.ApplicationsWithCode.Single(a => a.Id == id);
            application.State = ApplicationState.Declined;
            context.SaveChanges();

            return application;
        }

        /// <summary>
        /// Creates the lot of the given type from the application's data, with its authorized
        /// representatives, and marks the application imported. Lot types that have no import give
        /// null and leave the application as it is.
        /// </summary>
        public Commit ImportApplication(InitialImportLot initialImport, int applicationId, LotTypeEnum? lotType, int userId, HttpRequestMessage request)
        {
            var application = context.ApplicationsWithCode.Single(a => a.Id == applicationId);

            Commit commit;
            switch (lotType)
            {
                case LotTypeEnum.Scientist:
                    commit = emsService.CreateLot<ScientistLot, ScientistCommit, ScientistBasic, ScientistModule.Models.ScientistBasicPart>(userId, initialImport);
                    break;
                case LotTypeEnum.Organization:
                    commit = emsService.CreateLot<OrganizationLot, OrganizationCommit, OrganizationBasic, OrganizationModule.Models.OrganizationBasicPart>(userId, initialImport);
                    break;
                case LotTypeEnum.FinancedOrganization:
                    commit = emsService.CreateLot<FinancedOrganizationLot, FinancedOrganizationCommit, FinancedOrganizationBasic, FinancedOrganizationBasicPart>(userId, initialImport);
                    break;
                case LotTypeEnum.FinancingOrganization:
                    commit = emsService.CreateLot<FinancingOrganizationLot, FinancingOrganizationCommit, FinancingOrganizationBasic, FinancingOrganizationBasicPart>(userId, initialImport);
                    break;
                case LotTypeEnum.Complex:
                    commit = emsService.CreateLot<ComplexLot, ComplexCommit, ComplexBasic, ComplexBasicPart>(userId, initialImport);
                    break;
                default:
                    return null;
            }

            emsService.AddAuthorizedRepresentative(initialImport.AuthorizedRepresentatives, commit.LotId, null, request);

            application.State = ApplicationState.Imported;
            application.LotId = commit.LotId;
            application.CommitId = commit.Id;
            application.LotType = lotType;
            context.SaveChanges();

            return commit;
        }

        /// <summary>
        /// One page of the stored applications matching the filter, newest first.
        /// </summary>
        public IEnumerable<ApplicationWithCode> GetApplications(ApplicationFilterDto filter)
        {
            return context.ApplicationsWithCode
                          .Where(filter.GetPredicate())
                          .OrderByDescending(a => a.SubmissionDate)
                          .ThenByDescending(a => a.Id)
                          .Skip(filter.Offset)
                          .Take(filter.Limit)
                          .ToList();
        }

        /// <summary>
        /// The service code of the portal form is the number of the application type; any other
        /// code gives Invalid.
        /// </summary>
        private static ApplicationType GetApplicationType(string serviceCode)
        {
            return int.TryParse(serviceCode, out var number) && Enum.IsDefined(typeof(ApplicationType), number)
                ? (ApplicationType)number
                : ApplicationType.Invalid;
        }
    }
}
