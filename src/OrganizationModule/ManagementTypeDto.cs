/*
 * Transfer shape for management types, identical to NomenclatureIdDto.
 */
using LanriZa.Infrastructure.Dtos;

namespace LanriZa.OrganizationModule
{
    public class ManagementTypeDto : NomenclatureIdDto
    {

    }
}
