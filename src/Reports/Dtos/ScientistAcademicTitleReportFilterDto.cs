/*
 * Holds the academic title report filters and turns the ones that are set into SQL predicate text.
 * GetExpression emits "and" clauses over the aliases i, ad and ar, which the calling query must
 * define. It covers organization ids, diploma and contract dates, dismissal date bounds and the
 * current organization. CurrentCommit must be set whenever CurrentLotId is, because its basic part
 * is read to pick the column.
 */
namespace LanriZa.Reports.Dtos
{
    using LanriZa.OrganizationModule;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public class ScientistAcademicTitleReportFilterDto
    {
        public int? CurrentLotId { get; set; }

        public OrganizationCommit CurrentCommit { get; set; }

        public DateTime? DiplomaDateFrom { get; set; }

        public DateTime? DiplomaDateTo { get; set; }
        public DateTime? ContractDateFrom { get; set; }
        public DateTime? ContractDateTo { get; set; }
        /// <summary>
        /// Makes each dismissal date bound also accept ranks with no dismissal date, instead of
        /// requiring a non-current rank.
        /// </summary>
        public bool ShowWithoutDateSuspension { get; set; }
        public DateTime? ContractDateSuspensionFrom { get; set; }
        public DateTime? ContractDateSuspensionTo { get; set; }
        public IList<int> OrganizationLotIds { get; set; }

        /// <summary>
        /// Starts the id list empty so GetExpression can call Any without a null check.
        /// </summary>
        public ScientistAcademicTitleReportFilterDto()
        {
            this.OrganizationLotIds = new List<int>();
        }

        public string GetExpression()
        {
            string expr = "";

            // The ids are joined with commas. [7] gives " and i.id in (7) " and [4,9] gives " and
            // i.id in (4,9) ".
            if (this.OrganizationLotIds.Any())
            {
                string organizationLotIds = "";
                int firstItem = this.OrganizationLotIds.First();
                int lastItem = this.OrganizationLotIds.Last();
                foreach (int lotId in this.OrganizationLotIds)
                {
                    if (lotId != lastItem && firstItem != lastItem)
                    {
                        organizationLotIds += $"{lotId},";
                    }
                    else
                    {
                        organizationLotIds += $"{lotId}";
                    }
                }
                expr += $" and i.id in ({organizationLotIds}) ";
            }

            // Each date is written as yyyy-MM-dd and cast to timestamp, so any time of day in the
            // filter value is dropped before the comparison.
            if (this.DiplomaDateFrom.HasValue)
            {
                expr += "and ad.DiplomaDate >= CAST('" + this.DiplomaDateFrom.Value.ToString("yyyy-MM-dd") + "' AS timestamp) ";
            }

            if (this.DiplomaDateTo.HasValue)
            {
                expr += "and ad.DiplomaDate <= CAST('" + this.DiplomaDateTo.Value.ToString("yyyy-MM-dd") + "' AS timestamp) ";
            }

            if (this.ContractDateFrom.HasValue)
            {
                expr += "and ar.DateOfContract >= CAST('" + this.ContractDateFrom.Value.ToString("yyyy-MM-dd") + "' AS timestamp) ";
            }

            if (this.ContractDateTo.HasValue)
            {
                expr += "and ar.DateOfContract <= CAST('" + this.ContractDateTo.Value.ToString("yyyy-MM-dd") + "' AS timestamp) ";
            }

            // With ShowWithoutDateSuspension, the lower bound also keeps ranks whose
            // DismissActDate is null. Without it, only non-current ranks dismissed on or after the
            // date pass.
            if (this.ContractDateSuspensionFrom.HasValue)
            {
                if (this.ShowWithoutDateSuspension)
                {
                    expr += "and (((ar.DismissActDate >= CAST('" + this.ContractDateSuspensionFrom.Value.ToString("yyyy-MM-dd") + "' AS timestamp)) or (ar.DismissActDate is null))) ";
                }
                else
                {
                    expr += "and (ar.DismissActDate >= CAST('" + this.ContractDateSuspensionFrom.Value.ToString("yyyy-MM-dd") + "' AS timestamp) and ar.isCurrent = false) ";
                }

            }

            // The upper bound follows the same choice. With the flag and both bounds set, a null
            // dismissal date passes both clauses.
            if (this.ContractDateSuspensionTo.HasValue)
            {
                if (this.ShowWithoutDateSuspension)
                {
                    expr += "and (((ar.DismissActDate <= CAST('" + this.ContractDateSuspensionTo.Value.ToString("yyyy-MM-dd") + "' AS timestamp)) or (ar.DismissActDate is null))) ";
                }
                else
                {
                    expr += "and (ar.DismissActDate <= CAST('" + this.ContractDateSuspensionTo.Value.ToString("yyyy-MM-dd") + "' AS timestamp) and ar.isCurrent = false) ";
                }
            }

            // When the current organization's basic part has a parent lot, ranks are matched by
            // institutionByParentid, otherwise by institutionid. A null CurrentCommit throws here.
            if (this.CurrentLotId.HasValue)
            {
                expr += this.CurrentCommit.OrganizationBasicPart.Entity.OrganizationLotId.HasValue
                ? $" and (ar.institutionByParentid = {this.CurrentLotId.Value} ) "
                : $" and (ar.institutionid = {this.CurrentLotId.Value} ) ";
            }
            return expr;
        }
    }

}
