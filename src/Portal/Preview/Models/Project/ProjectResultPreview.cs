/*
 * Pairs a result's lot id with its basic data, for a project preview.
 */
using LanriZa.ResultModule.Models;

namespace LanriZa.Portal.Preview.Models.Project
{
    public class ProjectResultPreview
    {
        public int ResultLotId { get; set; }
        public ResultBasic ResultBasic { get; set; }
    }
}
