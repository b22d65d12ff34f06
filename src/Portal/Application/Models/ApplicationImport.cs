/*
 * Pairs an initial import lot with an application's identifier.
 */
using LanriZa.Ems.Models;

namespace LanriZa.Portal.Application.Models
{
    public class ApplicationImport
    {
        public InitialImportLot InitialImport { get; set; }

        public int ApplicationId { get; set; }

    }
}
