/*
 * One value of the list that DocDO uses for DocUnitsTo, with its alias, name, active and processed
 * flags and a foreign key id.
 */
namespace LanriZa.Ems.Models
{
    public class NomDo
    {
        public string Alias { get; set; }
        public bool IsActive { get; set; }
        public string Name { get; set; }
        public int NomValueId { get; set; }
        public bool IsProcessed { get; set; }
        public int ForeignKeyId { get; set; }
    }
}
