using System;
using AbInfrastructure.EntityData;

namespace LanriZa.Common.Extensions
{
    public static class EnumExtensions
    {
        /// <summary>
        /// The value's description as EnumUtility gives it; empty for no value.
        /// </summary>
        public static string GetDescription(this Enum value)
        {
            return value == null ? string.Empty : new EnumUtility().GetDescription(value);
        }
    }
}
