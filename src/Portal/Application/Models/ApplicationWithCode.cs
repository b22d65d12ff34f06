/*
 * Entity for an application registered under a code. It holds submission data, applicant details,
 * state and type, and ApplicationFilterDto builds its query filters against this shape.
 */
using System;
using AbInfrastructure.EntityData.Models;
using LanriZa.Ems.Enums;
using LanriZa.Portal.Application.Enums;
using System.Collections.Generic;

namespace LanriZa.Portal.Application.Models
{
    public class ApplicationWithCode : Entity
    {
        public string Code { get; set; }
        public int? ApplicationLotId { get; set; }
        public int? LotId { get; set; }
        public int? CommitId { get; set; }
        public LotTypeEnum? LotType { get; set; }
        public string StructuredData { get; set; }
        public DateTime SubmissionDate { get; set; }
        public ApplicationState State { get; set; }
        public ApplicationType Type { get; set; }
        public string ApplicantName { get; set; }
        public string ApplicantUin { get; set; }
        public string CorrespondentEmail { get; set; }

        /// <summary>
        /// Navigation to the attached files; each AttachedFile points back through ApplicationId
        /// and Application.
        /// </summary>
        public ICollection<AttachedFile> AttachedFiles { get; set; }
    }
}
