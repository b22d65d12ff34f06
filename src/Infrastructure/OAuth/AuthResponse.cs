/*
 * Holds a user's id, permission string and user type as plain properties.
 */
namespace LanriZa.Infrastructure.OAuth
{
    public class AuthResponse
    {
        public int Id { get; set; }
        public string Permissions { get; set; }
        public string UserType { get; set; }
    }
}
