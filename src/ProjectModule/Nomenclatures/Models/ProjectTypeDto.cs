/*
 * Id form of a project type that adds nothing to NomenclatureIdDto.
 */
using LanriZa.Infrastructure.Dtos;

namespace LanriZa.ProjectModule.Nomenclatures.Models
{
    public class ProjectTypeDto : NomenclatureIdDto
    {
        public ProjectTypeDto()
        {

        }

    }
}
