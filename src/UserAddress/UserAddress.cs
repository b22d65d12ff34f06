namespace LanriZa.UserAddress
{
    using AbInfrastructure.EntityData.Models;

    /// <summary>
    /// Contact address of a user of the document system, one per UserId.
    /// </summary>
    public class UserAddress : Entity
    {
        public int UserId { get; set; }

        public string Uin { get; set; }

        public string Phone { get; set; }

        public string Fax { get; set; }

        public string PostCode { get; set; }

        public string City { get; set; }

        public string Address { get; set; }
    }
}
