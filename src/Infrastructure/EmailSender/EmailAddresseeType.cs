/*
 * Roles an addressee can have in an email, numbered from 1.
 */
namespace LanriZa.Infrastructure.EmailSender
{
    public enum EmailAddresseeType
    {
        From = 1,
        To,
        Cc,
        Bcc
    }
}
