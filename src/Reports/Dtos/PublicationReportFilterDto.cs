/*
 * Holds the publication report filters and turns the ones that are set into SQL predicate text for
 * a query to append.
 */
namespace LanriZa.Reports.Dtos
{
    using LanriZa.OrganizationModule;

    public class PublicationReportFilterDto
    {
        public int? OrganizationLotId { get; set; }

        public int? YearFrom { get; set; }

        public int? YearTo { get; set; }

        public OrganizationCommit OrganizationCommit { get; set; }

        /// <summary>
        /// Each set value adds a clause that starts with "and", so the result can follow an
        /// existing condition; with nothing set it is empty. YearFrom 2010 alone gives "and pb.Year
        /// &gt;= 2010 ".
        /// </summary>
        public string GetExpression()
        {
            string expr = "";

            if (this.YearFrom.HasValue)
            {
                expr += $"and pb.Year >= {this.YearFrom.Value} ";
            }

            if (this.YearTo.HasValue)
            {
                expr += $"and pb.Year <= {this.YearTo.Value} ";
            }

            if (this.OrganizationLotId.HasValue)
            {
                expr += $"and i.id = {this.OrganizationLotId.Value} ";
            }

            return expr;
        }
    }
}
