namespace LanriZa.Portal.Captcha
{
    /// <summary>
    /// The captcha a visitor answers: the id handed out by api/Public/Captcha/Guid and the text
    /// read from its image.
    /// </summary>
    public class CaptchaModel
    {
        public string Guid { get; set; }

        public string Code { get; set; }
    }
}
