/*
 * Transfer shape for ownership types, identical to NomenclatureIdDto.
 */
using LanriZa.Infrastructure.Dtos;

namespace LanriZa.OrganizationModule
{
    public class OwnershipTypeDto : NomenclatureIdDto
    {
    }
}
