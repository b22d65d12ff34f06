/*
 * Flat set of display strings describing a dissertation-register entry.
 */
using LanriZa.Infrastructure.Configuration;

namespace LanriZa.RegisterDissertationsIntegrationModule.Models
{
	public class RdEntityDto
	{
		public string Name { get; set; }

		public string Subject { get; set; }

		public string ScientificRank { get; set; }

		public string ScientificWorkData { get; set; }

		public string ScientificArea { get; set; }
	}
}
