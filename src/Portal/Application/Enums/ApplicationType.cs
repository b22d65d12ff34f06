/*
 * Kinds of portal application; zero marks an invalid one.
 */
namespace LanriZa.Portal.Application.Enums
{
    public enum ApplicationType
    {
        Invalid = 0,
        LotEntity = 1,
        LotPerson = 2,
        Representatives = 3,
        /// <summary>
        /// Implicitly 4, one past Representatives.
        /// </summary>
        Certificate
    }
}
