/*
 * Lot for programs, adding an optional ParentLotId to the base Lot.
 */
using AbInfrastructure.Register;
using LanriZa.ActionWorkflows.Models;
using LanriZa.Integrations.EmsIntegration;
using LanriZa.Nomenclatures;
using System.ComponentModel.DataAnnotations.Schema;

namespace LanriZa.ProgramModule.Models
{
    public class ProgramLot : Lot
    {
        public int? ParentLotId { get; set; }
    }
}
