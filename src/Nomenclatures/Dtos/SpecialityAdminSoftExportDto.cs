/*
 * Flattens a speciality and its history entries into one export row.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

using LanriZa.Nomenclatures.Models;

namespace LanriZa.Nomenclatures.Dtos
{
    public class SpecialityAdminSoftExportDto
    {
        public int Id { get; set; }
        public string SpecialityId { get; set; }
        public int? SpecialityType { get; set; }
        public string SpecialityName { get; set; }
        public string SpecialityProfArea { get; set; }
        public string SpecialityProfGroup { get; set; }
        public int? MasterSE { get; set; }
        public ICollection<SpecialityHistory> SpecialityHistories { get; set; }
        /// <summary>
        /// Joins each history's export text with newline separators, so three entries become three
        /// lines in one value; SpecialityHistories must be set before this is read.
        /// </summary>
        public string ExportSpecialityHistories => string.Join("\n", this.SpecialityHistories.Select(s => s.ExportSpecialityHistoryInfo));
    }
}
