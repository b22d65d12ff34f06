/*
 * Defines a stored email of a given type, with its subject, its body and a collection of
 * per-recipient EmailAddressee rows. The convenience constructors create one To addressee for each
 * address they are given, and each addressee starts as Pending.
 */
using System.Collections.Generic;
using AbInfrastructure.EntityData;
using AbInfrastructure.EntityData.Models;

namespace LanriZa.Infrastructure.EmailSender
{
    /// <summary>
    /// Email Entity Type
    /// </summary>
    public class Email : Entity
    {
        /// <see cref="EmailType.Id"/>
        public int EmailTypeId { get; set; }
        /// <see cref="EmailType"/>
        public EmailType EmailType { get; set; }

        /// <summary>
        /// Email subject
        /// </summary>
        public string Subject { get; set; }
        /// <summary>
        /// Email body serialized to JSON
        /// </summary>
        public string Body { get; set; }

        public ICollection<EmailAddressee> EmailAddressees { get; set; }

        public Email()
        {
            // Initialised here so that the other constructors, which chain to this one, can add
            // addressees right away.
            this.EmailAddressees = new List<EmailAddressee>();
        }

        public Email(string correspondentEmail, EmailType emailType)
            : this()
        {
            // Only the foreign key is set, so the EmailType navigation property stays null.
            this.EmailTypeId = emailType.Id;
            EmailAddressees.Add(new EmailAddressee()
            {
                EmailAddresseeType = EmailAddresseeType.To,
                Address = correspondentEmail
            });
        }

        public Email(IList<string> correspondentsEmails, EmailType emailType)
            : this()
        {
            this.EmailTypeId = emailType.Id;
            // Each address gets its own addressee, so a duplicate address gives duplicate rows and
            // an empty list gives an email with no recipients.
            foreach (var emailAddress in correspondentsEmails)
            {
                EmailAddressees.Add(new EmailAddressee()
                {
                    EmailAddresseeType = EmailAddresseeType.To,
                    Address = emailAddress
                });
            }
        }
    }
}
