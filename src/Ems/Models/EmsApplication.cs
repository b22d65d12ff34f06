/*
 * An incoming application made of a service URI, a parent document number and structured lot data.
 */
namespace LanriZa.Ems.Models
{
    public class EmsApplication
    {
        public string ElectronicServiceUri { get; set; }
        public string ParentDocNumber { get; set; }
        public InitialImportLot StructuredData { get; set; }
    }
}
