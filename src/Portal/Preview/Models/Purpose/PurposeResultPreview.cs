/*
 * Pairs a result's lot id with its basic data, for a purpose preview.
 */
using LanriZa.ResultModule.Models;

namespace LanriZa.Portal.Preview.Models.Purpose
{
    public class PurposeResultPreview
    {
        public int ResultLotId { get; set; }
        public ResultBasic ResultBasic { get; set; }
    }
}
