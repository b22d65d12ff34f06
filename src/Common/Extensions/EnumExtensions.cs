using System;
using System.ComponentModel;

namespace LanriZa.Common.Extensions
{
    public static class EnumExtensions
    {
        /// <summary>
        /// The value's Description attribute, else its name; empty for no value.
        /// </summary>
        public static string GetDescription(this Enum value)
        {
            if (value == null)
            {
                return string.Empty;
            }

            var field = value.GetType().GetField(value.ToString());
            var description = field == null ? null : (DescriptionAttribute)Attribute.GetCustomAttribute(field, typeof(DescriptionAttribute));
            return description?.Description ?? value.ToString();
        }
    }
}
