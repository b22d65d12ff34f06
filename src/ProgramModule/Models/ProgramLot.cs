using AbInfrastructure.EntityData.Attributes;
using AbInfrastructure.Register;
using LanriZa.ActionWorkflows.Models;
using LanriZa.Infrastructure.Lots;
using LanriZa.Integrations.EmsIntegration;
using LanriZa.Integrations.EmsIntegration.Models.Ems;
using LanriZa.Nomenclatures;
using LanriZa.Nomenclatures.Enums;
using LanriZa.Nomenclatures.Enums.TechnologyParameter;
using LanriZa.ResearchModule.Models;
using System.ComponentModel.DataAnnotations.Schema;

namespace LanriZa.ProgramModule.Models
{
    public class ProgramLot : Lot
    {
        public int? ParentLotId { get; set; }
    }
}
