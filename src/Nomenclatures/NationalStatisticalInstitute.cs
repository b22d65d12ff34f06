namespace LanriZa.Nomenclatures
{
    using System.Collections.Generic;

    using AbInfrastructure.EntityData.Models;

    using Infrastructure.NomenclatureCode;

    /// <summary>
    /// Entry of the national statistical institute classification. Entries form a tree: level 3
    /// entries sit under a level 2 parent, and RootId names the top of the tree.
    /// </summary>
    public class NationalStatisticalInstitute : NomenclatureNsiCode
    {
        public string NameAlt { get; set; }

        public string OldCode { get; set; }

        public int? Level { get; set; }

        public int? ParentId { get; set; }

        [SkipUpdate]
        public NationalStatisticalInstitute Parent { get; set; }

        public int? RootId { get; set; }

        /// <summary>
        /// Educational qualifications the entry is offered for; edited through its own route.
        /// </summary>
        [SkipUpdate]
        public ICollection<NsiEducationalQualification> NsiEducationalQualifications { get; set; }

        public NationalStatisticalInstitute()
        {
            NsiEducationalQualifications = new List<NsiEducationalQualification>();
        }
    }
}
