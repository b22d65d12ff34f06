using System.Collections.Generic;

namespace LanriZa.Reports.Dtos
{
    /// <summary>
    /// A report's rows.
    /// </summary>
    public class ReportListDto<T>
    {
        public ICollection<T> List { get; set; }
    }
}
