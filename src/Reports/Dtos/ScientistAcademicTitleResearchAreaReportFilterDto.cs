/*
 * Holds the filters for the academic title by research area report and builds SQL predicate text
 * from them. Organization ids, age bounds and organization type apply whenever they are set.
 * PartType chooses whether degree clauses over alias ad or rank clauses over alias ar are added;
 * fields belonging to the other part are ignored. The calling query must define i, p, ad, ar and a
 * birthdate column, and CurrentCommit must be set when CurrentLotId is.
 */
namespace LanriZa.Reports.Dtos
{
    using LanriZa.OrganizationModule;
    using LanriZa.Reports.Enums;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public class ScientistAcademicTitleResearchAreaReportFilterDto
    {
        public int? CurrentLotId { get; set; }

        public OrganizationCommit CurrentCommit { get; set; }

        public int? OrganizationTypeId { get; set; }

        /// <summary>
        /// Age bounds are whole years, compared with the year part of the age between today and
        /// birthdate.
        /// </summary>
        public int? ScientistAgeFrom { get; set; }

        public int? ScientistAgeTo { get; set; }

        public DateTime? DiplomaDateFrom { get; set; }

        public DateTime? DiplomaDateTo { get; set; }

        public DateTime? ContractDateFrom { get; set; }

        public DateTime? ContractDateTo { get; set; }

        public bool ShowWithoutDateSuspension { get; set; }

        public DateTime? ContractDateSuspensionFrom { get; set; }

        public DateTime? ContractDateSuspensionTo { get; set; }

        /// <summary>
        /// Read only in the AcademicRank branch, where it adds a clause that keeps current ranks.
        /// </summary>
        public bool IsCurrentAR { get; set; }

        /// <summary>
        /// IsRas and IsRnd each require the flag both on the chosen part, ad or ar, and on the
        /// person p.
        /// </summary>
        public bool IsRas { get; set; }

        public bool IsRnd { get; set; }

        public int? ResearchAreaId { get; set; }

        public IList<int> OrganizationLotIds { get; set; }

        /// <summary>
        /// When null or not a listed case, none of the part-specific clauses are added; only the
        /// shared ones remain.
        /// </summary>
        public PartSearchReportTypeEnum? PartType { get; set; }

        /// <summary>
        /// Starts the id list empty so GetExpression can call Any without a null check.
        /// </summary>
        public ScientistAcademicTitleResearchAreaReportFilterDto()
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

            // Someone aged 30 years and 11 months has an extracted age of 30, so ScientistAgeFrom
            // 30 and ScientistAgeTo 30 both keep that person.
            if (this.ScientistAgeFrom.HasValue)
            {
                expr += $" and extract (year from age(current_date::timestamp, birthdate::timestamp)) >= {this.ScientistAgeFrom} ";
            }

            if (this.ScientistAgeTo.HasValue)
            {
                expr += $" and extract (year from age(current_date::timestamp, birthdate::timestamp)) <= {this.ScientistAgeTo} ";
            }

            switch (this.PartType)
            {
                case PartSearchReportTypeEnum.AcademicDegree:

                    // Diploma dates are written as yyyy-MM-dd and cast to timestamp, so any time
                    // of day in the filter value is dropped.
                    if (this.DiplomaDateFrom.HasValue)
                    {
                        expr += "and ad.DiplomaDate >= CAST('" + this.DiplomaDateFrom.Value.ToString("yyyy-MM-dd") + "' AS timestamp) ";
                    }

                    if (this.DiplomaDateTo.HasValue)
                    {
                        expr += "and ad.DiplomaDate <= CAST('" + this.DiplomaDateTo.Value.ToString("yyyy-MM-dd") + "' AS timestamp) ";
                    }

                    if (this.IsRas)
                    {
                        expr += " and ad.isRas = true and p.isRas = true ";
                    }

                    // This clause ends without a space. It still joins correctly because each
                    // clause that can follow it starts with a space.
                    if (this.IsRnd)
                    {
                        expr += " and ad.isRnd = true and p.isRnd = true";
                    }

                    if (this.ResearchAreaId.HasValue)
                    {
                        expr += string.Format(" and ad.researchAreaId = {0} ", this.ResearchAreaId.Value);
                    }

                    // In the degree branch, the current organization is matched on the degree's
                    // institution columns. The rank branch matches on ar instead.
                    if (this.CurrentLotId.HasValue)
                    {
                        expr += this.CurrentCommit.OrganizationBasicPart.Entity.OrganizationLotId.HasValue
                                   ? $" and (ad.institutionByParentid = {this.CurrentLotId.Value} ) "
                                   : $" and (ad.institutionid = {this.CurrentLotId.Value} ) ";
                    }

                    break;
                case PartSearchReportTypeEnum.AcademicRank:
                    // Contract dates bound ar.DateOfContract, written as yyyy-MM-dd and cast to
                    // timestamp.
                    if (this.ContractDateFrom.HasValue)
                    {
                        expr += "and ar.DateOfContract >= CAST('" + this.ContractDateFrom.Value.ToString("yyyy-MM-dd") + "' AS timestamp) ";
                    }

                    if (this.ContractDateTo.HasValue)
                    {
                        expr += "and ar.DateOfContract <= CAST('" + this.ContractDateTo.Value.ToString("yyyy-MM-dd") + "' AS timestamp) ";
                    }

                    // With ShowWithoutDateSuspension, each dismissal bound also accepts a null
                    // DismissActDate. Without it, the rank must also be non-current.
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

                    if (this.CurrentLotId.HasValue)
                    {
                        expr += this.CurrentCommit.OrganizationBasicPart.Entity.OrganizationLotId.HasValue
                                   ? $" and (ar.institutionByParentid = {this.CurrentLotId.Value} ) "
                                   : $" and (ar.institutionid = {this.CurrentLotId.Value} ) ";
                    }

                    if (this.IsRas)
                    {
                        expr += " and ar.isRas = true and p.isRas = true ";
                    }

                    if (this.IsRnd)
                    {
                        // Ends without a space, like the clause that follows it. Both are safe to
                        // join because every later clause starts with a space.
                        expr += " and ar.isRnd = true and p.isRnd = true";
                    }

                    if (this.ResearchAreaId.HasValue)
                    {
                        expr += string.Format(" and ar.researchAreaId = {0}", this.ResearchAreaId.Value);
                    }

                    if (this.IsCurrentAR)
                    {
                        expr += " and ar.isCurrent = true ";
                    }
                    break;
                default:
                    break;
            }

            // Added whatever PartType is; the value is compared with i.institutionType.
            if (this.OrganizationTypeId.HasValue)
            {
                expr += $" and i.institutionType = {this.OrganizationTypeId} ";
            }

            return expr;
        }
    }

}
