/*
 * Holds the feedback form's fields and maps each subject to a Bulgarian label. It also defines the
 * shapes used to send a unit to the helpdesk, read back its result, and read the token response.
 */
using System;
using System.Collections.Generic;

namespace LanriZa.Portal.Feedback
{
    public class FeedbackModel
    {
        public FeedbackSubject Subject { get; set; }
        public string Description { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
        /// <summary>
        /// Returns the label used in the helpdesk unit name; any value other than Question,
        /// Suggestion or TechnicalIssue throws.
        /// </summary>
        public static string GetSubjectName(FeedbackSubject fs)
        {
            switch (fs)
            {
                case FeedbackSubject.Question:
                    return "Въпрос";
                case FeedbackSubject.Suggestion:
                    return "Предложение";
                case FeedbackSubject.TechnicalIssue:
                    return "Технически проблем";
                default:
                    throw new Exception("Unknown FeedbackSubject");
            }
        }
    }

    public class HDUnitModel
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string IssuerEmail { get; set; }
    }

    /// <summary>
    /// The type parameter is named HDUnitModel, so inside this class it hides the class of that
    /// name, and Data takes whatever type is supplied.
    /// </summary>
    public class HDActionResult<HDUnitModel>
    {
        public HDActionResultCode ResultCode { get; set; }
        public Dictionary<String, List<String>> Errors { get; set; }
        public HDUnitModel Data { get; set; }
    }

    /// <summary>
    /// The lower-case names with underscores follow the token endpoint's JSON fields, which
    /// Json.NET fills by name.
    /// </summary>
    public class TokenResponse
    {
        public string token_type { get; set; }
        public string access_token { get; set; }
        public string expires_in { get; set; }
        public string error { get; set; }
        public string error_description { get; set; }
    }
}
