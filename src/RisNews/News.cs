/*
 * Plain data holder for a news item: Id and Version, paired title and description strings, three
 * nullable dates and a status. It implements IEntity and IConcurrency and contains no logic.
 */
using AbInfrastructure.EntityData.Models;

namespace LanriZa.RisNews
{
	public class News : IEntity, IConcurrency
	{
		public int Id { get; set; }
		public int Version { get; set; }

		public string Title { get; set; }
		public string TitleAlt { get; set; }

		public string Description { get; set; }
		public string DescriptionAlt { get; set; }

		public System.DateTime? CreateDate { get; set; }
		public System.DateTime? PublishDate { get; set; }
		public System.DateTime? ExpireDate { get; set; }

		public NewsStatus NewsStatus
		{
			get; set;
		}
	}
}
