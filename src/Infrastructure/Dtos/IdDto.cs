/*
 * Carrier for an optional id, set through its constructor.
 */
namespace LanriZa.Infrastructure.Dtos
{
    public class IdDto
    {
        public IdDto(int? id)
        {
            Id = id;
        }

        public int? Id { get; set; }
    }
}
