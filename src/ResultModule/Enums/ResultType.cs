/*
 * Kinds of result (patent, product or publication), each with Bulgarian Description text.
 */
namespace LanriZa.ResultModule.Enums
{
    using System.ComponentModel;

    public enum ResultType
    {
        [Description("Патент")]
        Patent = 1,

        [Description("Продукт")]
        Product = 2,

        [Description("Публикация")]
        Publication = 3,
    }
}
