// Stand-in for the maker's framework (AbInfrastructure.EntityData), which is not a served package.

using System;
using System.ComponentModel;
using System.Reflection;

namespace AbInfrastructure.EntityData
{
    public class EnumUtility : IEnumUtility
    {
        public string GetDescription(object enumValue)
        {
            if (enumValue == null)
                return null;

            var name = Enum.GetName(enumValue.GetType(), enumValue);
            if (name == null)
                return enumValue.ToString();

            var description = enumValue.GetType().GetField(name).GetCustomAttribute<DescriptionAttribute>();
            return description?.Description ?? name;
        }
    }
}
