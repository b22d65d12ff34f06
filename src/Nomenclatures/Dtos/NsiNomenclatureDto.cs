/*
 * Builds a filtered query over NationalStatisticalInstitute records from optional criteria, adding
 * each given criterion as another Where clause so that all of them must match. The extension
 * method lets callers write query.Where(filter), which hands the query to ConstructWhere. Offset
 * and Limit are carried on the filter but are not applied here.
 */
using System;
using System.Linq;

using LanriZa.Nomenclatures.Models;

namespace LanriZa.Nomenclatures.Dtos
{
    public class NsiNomenclatureFilter
    {
        public int Offset { get; set; }
        public int Limit { get; set; } = 100;
        public string Code { get; set; }
        public string Name { get; set; }
        public int? RootId { get; set; }
        public int? ParentId { get; set; }
        public bool? ForDoctors { get; set; }
        public System.Collections.Generic.List<int?> EducationalQualificationIds { get; set; }
        public bool IsActive { get; set; } = true;
        
        public IQueryable<NationalStatisticalInstitute> ConstructWhere(IQueryable<NationalStatisticalInstitute> query)
        {
            if (!string.IsNullOrWhiteSpace(this.Code))
            {
                query = query.Where(e => e.Code.Contains(this.Code));
            }

            if (!string.IsNullOrWhiteSpace(this.Name))
            {
                query = query.Where(e => e.Name.Contains(this.Name));
            }

            if (this.RootId.HasValue)
            {
                query = query.Where(e => e.RootId == this.RootId);
            }

            if (this.ParentId.HasValue)
            {
                query = query.Where(e => e.ParentId == this.ParentId);
            }

            if (this.ForDoctors.HasValue)
            {
                query = query.Where(e => e.ForDoctors == this.ForDoctors);
            }

            if (this.EducationalQualificationIds != null && this.EducationalQualificationIds.Any())
            {
                // A record matches only if it is linked to every listed qualification id; for
                // example ids [3, 5] keep records linked to both 3 and 5, not to just one of them.
                query = query.Where(e => this.EducationalQualificationIds.All(s => e.NsiEducationalQualifications.Where(m => m.EducationalQualificationId == s.Value).Any()));
            }

            // Unlike the other criteria this one is always applied; since IsActive defaults to
            // true, inactive records are excluded unless a caller sets it to false.
            query = query.Where(e => e.IsActive == this.IsActive);

            return query;
        }
    }

    public static class NsiNomenclatureFilterExtension
    {
        public static IQueryable<NationalStatisticalInstitute> Where(this IQueryable<NationalStatisticalInstitute> q, NsiNomenclatureFilter f)
        {
            return f.ConstructWhere(q);
        }
    }
}
