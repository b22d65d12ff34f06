/*
 * Holds one export row linking a speciality to a university and a unit, with NSI region and code
 * values and a modification status and date.
 */
using System;
using System.Security.Cryptography;

using LanriZa.Nomenclatures.Models;


namespace LanriZa.Nomenclatures.Dtos
{
    public class UniSpecialityAdminSoftExportDto
    {
        public int? InitialPartId { get; set; }
        public string SpecialityId { get; set; }
        public int? UniId { get; set; }
        public string UniName { get; set; }
        public int? UnitId { get; set; }
        public string UnitName { get; set; }
        public string NsiRegionCode { get; set; }
        public string NsiCode { get; set; }
        public string ModifyStatus { get; set; }
        public DateTime? ModifyDate { get; set; }
    }
}
