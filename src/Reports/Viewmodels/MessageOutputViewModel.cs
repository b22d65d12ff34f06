namespace LanriZa.Reports.Viewmodels
{
    /// <summary>
    /// The message posted for a report set's SMS sending; the sending reads none of it.
    /// </summary>
    public class MessageOutputViewModel
    {
    }
}
