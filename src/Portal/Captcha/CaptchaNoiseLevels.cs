/*
 * Three parallel five-step scales, None through Extreme valued 0 to 4, for captcha background
 * noise, glyph warping and line noise.
 */
namespace LanriZa.Portal.Captcha
{
    public enum BackgroundNoiseLevel
    {
        None = 0,
        Low = 1,
        Medium = 2,
        High = 3,
        Extreme = 4,
    }

    public enum FontWarpFactor
    {
        None = 0,
        Low = 1,
        Medium = 2,
        High = 3,
        Extreme = 4,
    }

    public enum LineNoiseLevel
    {
        None = 0,
        Low = 1,
        Medium = 2,
        High = 3,
        Extreme = 4,
    }
}
