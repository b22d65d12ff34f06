/*
 * Payload that RasApplicationProxyService posts as JSON to create an application. StructuredData
 * is typed object, so it serializes as whatever value it holds.
 */
using System.Collections.Generic;
using LanriZa.Ems.Models;

namespace LanriZa.Portal.Application.Models
{
    public class PortalApplication
    {
        public string ElectronicServiceUri { get; set; }

        public string ServiceCode { get; set; }

        public string ParentDocNumber { get; set; }

        public Correspondent Applicant { get; set; }

        public Correspondent Representative { get; set; }

        public object StructuredData { get; set; }

        public ICollection<AttachedFile> AttachedFiles { get; set; }
    }
}
