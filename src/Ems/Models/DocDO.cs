/*
 * A read view of an EMS document with its type, direction, status, addressee units, correspondents
 * and files.
 */
using System;
using System.Collections.Generic;

namespace LanriZa.Ems.Models
{
    public class DocDO
    {
        public int DocId { get; set; }
        public string RegistrationNumber { get; set; }
        public DocType DocType { get; set; }
        public DocDirection DocDirection { get; set; }
        public DocStatus DocStatus { get; set; }
        public DateTime? RegDate { get; set; }
        public string DocSubject { get; set; }
        /// <summary>
        /// The three lists are not created by the class and stay null until assigned.
        /// </summary>
        public List<NomDo> DocUnitsTo { get; set; }
        public List<DocCorrespondent> DocCorrespondents { get; set; }
        public List<DocFile> DocFiles { get; set; }
    }
}
