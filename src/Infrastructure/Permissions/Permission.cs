/*
 * Names the permission strings matched against a user's permissions; Read and Edit guard the
 * register part endpoints.
 */
namespace LanriZa.Infrastructure.Permissions
{
    public class Permission
    {
        public const string SystemAccess = "system#access";
        public const string AccessRegister = "registerRnd#access";
        public const string Read = "registerRnd#read";
        public const string Edit = "registerRnd#edit";
    }
}
