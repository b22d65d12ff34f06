/*
 * Keeps captchas in the ASP.NET runtime cache, keyed by their UniqueId. CreateCaptcha stores one,
 * GetCaptcha renders the stored one on demand, and ValidateCaptcha checks a submitted code once
 * and then evicts the entry.
 */
using System.Drawing;
using System.Web;
using System.Web.Caching;

namespace LanriZa.Portal.Captcha
{
    //просто искам това свързано със Captcha да е в един клас
    public static class CaptchaHandler
    {
        internal static string CreateCaptcha(int width = 140, int height = 35)
        {
            var captcha = new CaptchaImage
            {
                Width = width,
                Height = height
            };

            // The entry expires absolutely CacheTimeOut seconds from now, with no sliding window.
            // NotRemovable keeps the cache from dropping it under memory pressure before that
            // time.
            HttpRuntime.Cache.Add(captcha.UniqueId, captcha, null, System.DateTime.Now.AddSeconds(CaptchaImage.CacheTimeOut), Cache.NoSlidingExpiration, CacheItemPriority.NotRemovable, null);

            return captcha.UniqueId;
        }

        internal static Bitmap GetCaptcha(string guid)
        {
            var captcha = CaptchaImage.GetCachedCaptcha(guid);

            if (captcha == null)
            {
                return null;
            }

            return captcha.RenderImage();
        }

        internal static bool ValidateCaptcha(CaptchaModel model)
        {
            var captcha = CaptchaImage.GetCachedCaptcha(model.Guid);

            if (captcha != null)
            {
                // Removing the entry before comparing makes each key single-use, whether or not
                // the code matches.
                System.Web.HttpRuntime.Cache.Remove(model.Guid);

                return captcha.Text == model.Code;
            }

            return false;
        }
    }
}
