using System.Data.Entity;
using GalsaRio.Register;
using GalsaRio.EntityData.Models;
using GalsaRio.Register.Enums;
using LanriZa.Portal.Models;

namespace LanriZa.CompetitionModule.Models
{
    public class CompetitionLot : Lot
    {
        public int? ParentLotId { get; set; }
    }
}
