/*
 * Turns optional speciality search criteria into chained Where clauses on a Speciality query, and
 * holds the fields of a speciality search result. Each criterion is applied only when it has a
 * value, so an empty filter returns the query unchanged. The extension method lets callers write
 * query.Where(filter). Offset and Limit are carried on the filter but are not applied here.
 */
using System;
using System.Linq;

using LanriZa.Nomenclatures.Models;

namespace LanriZa.Nomenclatures.Dtos
{

    public class SpecialityNomenclatureFilter
    {
        public int Offset { get; set; }
        public int Limit { get; set; } = 100;
        public string Code { get; set; }
        public string Name { get; set; }
        public int? ResearchAreaId { get; set; }
        public int? EducationalQualificationId { get; set; }
        public DateTime? CreatedAfter { get; set; }
        public DateTime? CreatedBefore { get; set; }
        public bool? IsActive { get; set; }
        public bool? IsVerified { get; set; }

        public IQueryable<Speciality> ConstructWhere(IQueryable<Speciality> query)
        {
            if (!string.IsNullOrWhiteSpace(this.Code))
            {
                // Code and Name match as substrings, so "AB" matches "XABY"; blank or
                // whitespace-only text adds no condition.
                query = query.Where(e => e.Code.Contains(this.Code));
            }

            if (!string.IsNullOrWhiteSpace(this.Name))
            {
                query = query.Where(e => e.Name.Contains(this.Name));
            }

            if (this.ResearchAreaId.HasValue)
            {
                query = query.Where(e => e.ResearchAreaId == this.ResearchAreaId);
            }

            if(this.EducationalQualificationId.HasValue)
            {
                query = query.Where(e => e.EducationalQualificationId == this.EducationalQualificationId);
            }

            // Unlike the NSI filter, IsActive here is nullable and skipped when null, so both
            // active and inactive specialities are returned.
            if (this.IsActive.HasValue)
            {
                query = query.Where(e => e.IsActive == this.IsActive);
            }

            if (this.IsVerified.HasValue)
            {
                query = query.Where(e => e.IsVerified == this.IsVerified);
            }

            if (this.CreatedAfter.HasValue)
            {
                // Both sides are truncated to the date, so the bound is inclusive by calendar day:
                // a bound of 15:00 on some day still keeps a record created at 09:00 that same
                // day.
                query = query.Where(e => System.Data.Entity.DbFunctions.TruncateTime(e.CreateDate) >= System.Data.Entity.DbFunctions.TruncateTime(this.CreatedAfter));
            }

            if (this.CreatedBefore.HasValue)
            {
                // Likewise inclusive by day: a record created late on the CreatedBefore day is
                // kept even if the bound carries an earlier time.
                query = query.Where(e => System.Data.Entity.DbFunctions.TruncateTime(e.CreateDate) <= System.Data.Entity.DbFunctions.TruncateTime(this.CreatedBefore));
            }


            return query;
        }
    }

    public static class SpecialityNomenclatureFilterExtension
    {
        public static IQueryable<Speciality> Where(this IQueryable<Speciality> q, SpecialityNomenclatureFilter f)
        {
            return f.ConstructWhere(q);
        }
    }

    /// <summary>
    /// Carries a speciality's display data together with who created it, including user and
    /// group-modification details.
    /// </summary>
    public class SpecialitySearchDto
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public string Code { get; set; }

        public int? ResearchAreaId { get; set; }

        public LanriZa.Nomenclatures.Models.ResearchArea ResearchArea { get; set; }

        public int? EducationalQualificationId { get; set; }

        public EducationalQualification EducationalQualification { get; set; }

        public bool IsVerified { get; set; }

        public int? CreatedByUserId { get; set; }

        public string CreatedByUsername { get; set; }

        public string CreatedByUsertype { get; set; }

        public int? CreatedByGroupModificationId { get; set; }

        public int? CreatedByGroupModificationNumber { get; set; }

        public bool IsActive { get; set; }
    }
}
