/*
 * Kinds of errors an organization import can report, numbered from 1 in declaration order, so new
 * members belong at the end.
 */
namespace LanriZa.Application.Models
{
    public enum OrganizationImportErrorType
    {
        OrganizationNotFound = 1,
        PartNotFound,
        ScientistNotFound,
        ScientistInCurrentGroupModification,
        ScientistNotActual,
        ProjectNotFound,
        ProjectInCurrentGroupModification,
        ProjectNotActual,
        NomenclatureByCodeNotFound,
        CommitNotFound
    }
}
