/*
 * Represents an empty user context, with user id 0, no permissions and no user type.
 */
namespace LanriZa.Infrastructure.OAuth
{

    public class UnauthorizedUserContext : UserContext
    {
        public UnauthorizedUserContext()
        {
        }

    }
}
