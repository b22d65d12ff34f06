/*
 * Transfer shape for KidCode entries, identical to NomenclatureCodeDto.
 */
using LanriZa.Infrastructure.Dtos;

namespace LanriZa.OrganizationModule
{
    public class KidCodeDto : NomenclatureCodeDto
    {
    }
}
