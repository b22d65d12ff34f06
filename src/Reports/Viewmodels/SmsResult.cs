namespace LanriZa.Reports.Viewmodels
{
    /// <summary>
    /// The outcome of sending a report set's message by SMS: how many recipients it reached and how
    /// many it failed to reach.
    /// </summary>
    public class SmsResult
    {
        public int Winner { get; set; }

        public int Faulded { get; set; }
    }
}
