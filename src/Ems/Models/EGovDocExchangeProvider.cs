/*
 * An empty type with only a parameterless constructor, used as Correspondent's exchange provider.
 */
namespace LanriZa.Ems.Models
{
    public class EGovDocExchangeProvider
    {
        public EGovDocExchangeProvider()
        {
        }
    }
}
