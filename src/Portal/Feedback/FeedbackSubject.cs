/*
 * Topics a feedback message can carry; values start at 1, so zero names no subject.
 */
namespace LanriZa.Portal.Feedback
{
    public enum FeedbackSubject
    {
        Question = 1,
        Suggestion = 2,
        TechnicalIssue = 3,
    }
}
