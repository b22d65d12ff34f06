/*
 * Transfer shape for organization types, identical to NomenclatureIdDto.
 */
using LanriZa.Infrastructure.Dtos;

namespace LanriZa.OrganizationModule
{
    public class OrganizationTypeDto : NomenclatureIdDto
    {
    }
}
