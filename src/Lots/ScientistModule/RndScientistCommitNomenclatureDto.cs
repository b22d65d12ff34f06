/*
 * Carries a scientist commit's identifiers, lot number, state, name and Uin, together with its
 * academic ranks and degrees, as one nomenclature item.
 */
using System.Collections.Generic;
using LanriZa.Portal.PublicSearch.RasDtos;
using AbInfrastructure.Register;

namespace LanriZa.Lots.ScientistModule
{
    public class RndScientistCommitNomenclatureDto
    {
        public int Id { get; set; }

        public int LotId { get; set; }

        public CommitState State { get; set; }

        public string Name { get; set; }
        public string Uin { get; set; }
        public int CommitId { get; set; }

        public int Number { get; set; }

        /// <summary>
        /// Both collections start empty, so an item with no ranks or degrees has empty lists rather
        /// than null.
        /// </summary>
        public ICollection<AcademicRankRasDto> AcademicRanks { get; set; } =
            new List<AcademicRankRasDto>();

        public ICollection<AcademicDegreeRasDto> AcademicDegrees { get; set; } =
            new List<AcademicDegreeRasDto>();
    }
}
