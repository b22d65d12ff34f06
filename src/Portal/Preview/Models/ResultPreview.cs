/*
 * Holds a result's basic preview, author and data sections together for display, with no logic.
 */
using LanriZa.Portal.Preview.Models.Result;
using LanriZa.ResultModule.Models;

namespace LanriZa.Portal.Preview.Models
{
    public class ResultPreview
    {
        public ResultBasicPreview ResultBasicPreview { get; set; }
        public ResultAuthor ResultAuthor { get; set; }
        public ResultData ResultData { get; set; }
    }
}
