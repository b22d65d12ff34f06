/*
 * Holds an EMS document's subject, body, registration, assignment, archive and signing data
 * together with its attached files.
 */
using System;
using System.Collections.Generic;

namespace LanriZa.Ems
{
    public class Doc
    {
        public int Id { get; set; }

        public int DocTypeId { get; set; }

        public ICollection<DocFile> DocFiles { get; set; }

        /// <summary>
        /// Nullable, unlike DocTypeId, so a document may have no source type.
        /// </summary>
        public int? DocSourceTypeId { get; set; }

        public string DocSubject { get; set; }

        public string DocBody { get; set; }

        public string RegistrationNumber { get; set; }

        public string RegIndex { get; set; }

        public int? RegSequenceNumber { get; set; }

        public DateTime? RegDate { get; set; }

        public DateTime? DeliveryDate { get; set; }

        public DateTime? DateReceived { get; set; }

        public string AccessCode { get; set; }

        public DateTime? AssignmentDate { get; set; }

        public DateTime? AssignmentDeadline { get; set; }

        /// <summary>
        /// IsCase, IsRegistered and IsSigned all start as false on a new instance.
        /// </summary>
        public bool IsCase { get; set; }
        
        public bool IsRegistered { get; set; }

        public bool IsSigned { get; set; }

        public int? ReceiptOrder { get; set; }

        public int? ArchiveIndexId { get; set; }

        public int? ArchiveBoxNumber { get; set; }

        public int? ArchiveFolderNumber { get; set; }

        public int? ArchiveCaseNumber { get; set; }

        public int Version { get; set; }

        /// <summary>
        /// Starts DocFiles as an empty list so files can be added to a new document without a null
        /// check.
        /// </summary>
        public Doc()
        {
            DocFiles = new List<DocFile>();
        }
    }
}
