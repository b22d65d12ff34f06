/*
 * A project lot that adds an optional parent lot id to Lot.
 */
using System.Data.Entity;
using AbInfrastructure.Register;

namespace LanriZa.ProjectModule.Models
{
    public class ProjectLot : Lot
    {
        public int? ParentLotId { get; set; }
    }
}
