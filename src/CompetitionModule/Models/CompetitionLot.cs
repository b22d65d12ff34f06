/*
 * A competition lot that can reference a parent lot by an optional id.
 */
using System.Data.Entity;
using AbInfrastructure.Register;
using AbInfrastructure.EntityData.Models;
using LanriZa.Portal.Models;

namespace LanriZa.CompetitionModule.Models
{
    public class CompetitionLot : Lot
    {
        public int? ParentLotId { get; set; }
    }
}
