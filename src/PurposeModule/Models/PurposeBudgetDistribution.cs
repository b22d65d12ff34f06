/*
 * One named budget line with an optional amount and free-text results, tied by
 * PurposeFinancingInformationId to the financing record that lists it.
 */
using AbInfrastructure.EntityData.Models;
using LanriZa.Infrastructure;
using LanriZa.Nomenclatures;

namespace LanriZa.PurposeModule.Models
{
    public class PurposeBudgetDistribution : Entity
    {
        public string Name { get; set; }
        public decimal? Budget { get; set; }
        public string Results { get; set; }
        public int PurposeFinancingInformationId { get; set; }    
    }
}
