/*
 * One recipient of an Email, with its own delivery status and sent time, so that each address of
 * the same email is tracked separately.
 */
using AbInfrastructure.EntityData.Models;

namespace LanriZa.Infrastructure.EmailSender
{
    public class EmailAddressee : Entity
    {
        /// <see cref="Email.Id"/>
        public int EmailId { get; set; }
        /// <see cref="Email"/>
        public Email Email { get; set; }

        public EmailAddresseeType EmailAddresseeType { get; set; }
        public string Address { get; set; }

        public EmailStatus EmailStatus { get; set; }
        public System.Nullable<System.DateTime> SentDate { get; set; }

        public EmailAddressee()
        {
            // New recipients start as Pending, and SentDate stays null until it is set.
            this.EmailStatus = EmailStatus.Pending;
        }
    }
}
