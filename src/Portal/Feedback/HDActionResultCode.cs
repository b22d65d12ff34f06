/*
 * Outcome code for an HD action: Ok is 1 and Error follows as 2.
 */
namespace LanriZa.Portal.Feedback
{
    public enum HDActionResultCode
    {
        Ok = 1,
        Error,
    }
}
