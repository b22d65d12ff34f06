/*
 * Pairs a code with the user it belongs to and its expiration date.
 */
using System;

namespace LanriZa.AuthorizedRepresentative.Models
{
    public class ActiveUserCode
    {
        public int Id { get; set; }

        public int UserId { get; set; }

        public DateTime ExpirationDate { get; set; }

        public string Code { get; set; }
    }
}
