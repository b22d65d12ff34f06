/*
 * Plain equipment record: each descriptive text field (name, model, areas, contact) comes in a
 * pair with an Alt counterpart, plus a numeric year and a free-text number.
 */
using AbInfrastructure.EntityData.Models;
using System.ComponentModel.DataAnnotations.Schema;

namespace LanriZa.OrganizationModule
{
    public class Equipment : Entity
    {
        public string Name { get; set; }
        public string NameAlt { get; set; }
        public string Model { get; set; }
        public string ModelAlt { get; set; }
        public int Year { get; set; }
        public string Areas { get; set; }
        public string AreasAlt { get; set; }
        public string Contact { get; set; }
        public string ContactAlt { get; set; }
        public string Number { get; set; }
    }
}
