/*
 * Data carrier for a commit number with its Name and NameAlt.
 */
namespace LanriZa.Infrastructure.Dtos
{
    public class CommitDto
    {
        public int Number { get; set; }
        public string Name { get; set; }
        public string NameAlt { get; set; }

    }
}
