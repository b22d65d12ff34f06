/*
 * Structured application data for a lot: optional legal-entity and person basics, an optional
 * document id, and a list of representatives.
 */
using LanriZa.Ems.Enums;
using System.Collections.Generic;

namespace LanriZa.Ems.Models
{
    public class InitialImportLot
    {
        public int? DocId { get; set; }
        public LegalEntityBasic LegalEntityBasic { get; set; }
        public PersonBasic PersonBasic { get; set; }
        public ICollection<AuthorizedRepresentative> AuthorizedRepresentatives { get; set; }

        /// <summary>
        /// Starts with an empty representatives list so it is not null after construction.
        /// </summary>
        public InitialImportLot()
        {
            AuthorizedRepresentatives = new List<AuthorizedRepresentative>();
        }
    }
}
