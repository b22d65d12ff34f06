/*
 * Holds the caller's identity: user id, permission names, a representative flag and the user type.
 * All of these are fixed at construction and exposed read-only.
 */
using System.Collections.Generic;

namespace LanriZa.Infrastructure.OAuth
{   
    public class UserContext
    {
        private int userId;
        private List<string> permissions;
        private bool isAuthorizedRepresentative;
        private string userType;

        /// <summary>
        /// Used by UnauthorizedUserContext; it gives an empty permission list and leaves the id at
        /// 0, the flag false and the user type null.
        /// </summary>
        protected UserContext()
        {
            this.permissions = new List<string>();
        }

        /// <summary>
        /// Leaves the representative flag false and the user type null.
        /// </summary>
        public UserContext(int userId, List<string> permissions)
        {
            this.userId = userId;
            this.permissions = permissions;
        }

        public UserContext(int userId, List<string> permissions, bool isAuthorizedRepresentative, string userType)
        {
            this.userId = userId;
            this.permissions = permissions;
            this.isAuthorizedRepresentative = isAuthorizedRepresentative;
            this.userType = userType;
        }

        public virtual int UserId { get { return userId; } }
        public IEnumerable<string> Permissions { get { return permissions; } }
        /// <summary>
        /// Returns the isAuthorizedRepresentative value set at construction.
        /// </summary>
        public bool IsPublicUser { get { return isAuthorizedRepresentative; } }
        public string UserType { get { return userType; } }
    }
}
