/*
 * Builds e-mails from stored EmailType templates and saves them through RisDbContext. Each public
 * method finds its template by alias with Single, which throws if none or several match, then
 * creates the Email and fills Subject and Body. Most render the template text with Razor against
 * an anonymous model, while the unfinished group modification reminder copies the text unchanged.
 * Rendered output has line breaks and tabs turned into spaces, and compiled templates are cached
 * under the MD5 hash of their text.
 */
using System.Linq;
using LanriZa.Infrastructure.Configuration;
using LanriZa.Infrastructure.Dtos;
using LanriZa.Infrastructure.EmailSender;
using LanriZa.IndicatorsModule.Models;
using LanriZa.Lots.OrganizationModule.Models.Parts;
using RazorEngine;
using RazorEngine.Templating;
using System.Security.Cryptography;
using System.Text;

namespace LanriZa.Infrastructure.EmailSender.Services
{
    public class CreateEmailService
    {
        private readonly RisDbContext context;

        public CreateEmailService(RisDbContext context)
        {
            this.context = context;
        }

        public Email CreateGroupModificationDeclineEmail(string note, int? groupModificationNumber,
            string authorizedRepresentativeEmail, int groupModificationId)
        {
            EmailType emailType = this.context.EmailTypes.Single(e => e.Alias == EmailType.GroupModificationDeclined);
            Email email = new Email(authorizedRepresentativeEmail, emailType);
            
            var model = new
            {
                GroupModificationNumber = groupModificationNumber,
                Note = note,
                GroupModificationId = groupModificationId,


            };

            this.RenderEmailSubjectAndBodyByModel(emailType, email, model);

            // The e-mail is saved here, so each call writes it before returning.
            context.Emails.Add(email);
            context.SaveChanges();
            return email;
        }

        public void CreateNewSpecialityEmail(OrganizationSpeciality organizationSpeciality, string institutionName)
        {
            EmailType emailType = this.context.EmailTypes.Single(e => e.Alias == EmailType.NewSpecialityCreated);

            // All fields are passed as they are.
            var model = new
            {
                institutionName = institutionName,
                speciaityName = organizationSpeciality.Name,
                resaerchArea = organizationSpeciality?.ResearchArea?.Code + " " + organizationSpeciality?.ResearchArea?.Name,
                regionNClassification = organizationSpeciality?.NsiRegion?.Code + " " + organizationSpeciality?.NsiRegion?.Name,
                nsi = organizationSpeciality?.NationalStatisticalInstitute?.Code + " " + organizationSpeciality?.NationalStatisticalInstitute?.Name,
                educationalQualification = organizationSpeciality?.EducationalQualification?.Name,
                educationalForm = organizationSpeciality?.EducationalForm?.Name,
                duration = organizationSpeciality.Duration != null ? $"{organizationSpeciality.Duration} г." : "",
                active = organizationSpeciality.IsActive ? "Да" : "Не",
                accredited = organizationSpeciality.IsAccredited ? "Да" : "Не",
                regulated = organizationSpeciality.IsRegulated ? "Да" : "Не",
                cadets = organizationSpeciality.IsForCadets ? "Да" : "Не"
            };

            // One e-mail is added per configured address, all saved by the single SaveChanges
            // below; an empty list still reaches that call with nothing added.
            foreach (var emailAddress in ConfigurationProvider.Configuration.NsiEmailAddresses)
            {
                Email email = new Email(emailAddress, emailType);

                this.RenderEmailSubjectAndBodyByModel(emailType, email, model);

                context.Emails.Add(email);
            }
            
            context.SaveChanges();
        }

        public Email CreateApplicationWithCodeSendEmail(string correspondentEmail, string code, string applicationType)
        {
            EmailType emailType = this.context.EmailTypes
            .Single(e => e.Alias == EmailType.ApplicationWithCode);

            Email email = new Email(correspondentEmail, emailType);
            var model = new
            {
                Code = code,
                ApplicationType = applicationType,
            };

            this.RenderEmailSubjectAndBodyByModel(emailType, email, model);


            context.Emails.Add(email);
            context.SaveChanges();
            return email;
        }

        public Email CreateNotFinishedGroupModificationEmail(string authorizedRepresentativeEmail)
        {
            EmailType emailType = this.context.EmailTypes.Single(e => e.Alias == EmailType.NotFinishedGroupModification);

            Email email = new Email(authorizedRepresentativeEmail, emailType);

            // Subject and Body are copied without rendering, so any Razor markup in this template
            // would appear as written.
            email.Subject = emailType.Subject;
            email.Body = emailType.Body;


            context.Emails.Add(email);
            context.SaveChanges();
            return email;
        }

        private void RenderEmailSubjectAndBodyByModel(EmailType emailType, Email email, object model)
        {

            // RunCompile compiles the template on first use of its key and reuses the cached
            // compilation afterwards; keying by the text's hash means edited template text gets a
            // new key and is compiled again.
            email.Subject = Engine.Razor.RunCompile(emailType.Subject, GetMd5Hash(emailType.Subject), null, model);
            // Carriage returns, line feeds and tabs each become one space, so the subject stays on
            // one line.
            email.Subject = email.Subject.Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ');

            
            email.Body = Engine.Razor.RunCompile(emailType.Body, GetMd5Hash(emailType.Body), null, model);
            // The body gets the same replacement, so any line breaks in the rendered body become
            // spaces.
            email.Body = email.Body.Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ');
        }

        /// <summary>
        /// Returns 32 uppercase hex characters computed over the UTF-8 bytes of the input.
        /// </summary>
        private string GetMd5Hash(string input)
        {
            using (MD5 md5Hash = MD5.Create())
            {
                // Convert the input string to a byte array and compute the hash.
                byte[] data = md5Hash.ComputeHash(Encoding.UTF8.GetBytes(input));

                // Create a new Stringbuilder to collect the bytes
                // and create a string.
                StringBuilder sBuilder = new StringBuilder();

                // Loop through each byte of the hashed data 
                // and format each one as a hexadecimal string.
                for (int i = 0; i < data.Length; i++)
                {
                    // X2 writes each byte as two uppercase hex digits, for example 10 as 0A.
                    sBuilder.Append(data[i].ToString("X2"));
                }

                // Return the hexadecimal string.
                return sBuilder.ToString();
            }
        }
    }
}
