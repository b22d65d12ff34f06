/*
 * Error codes for domain validation, named Area_Condition, where the prefix before the underscore
 * names the area, such as System, Lot, GroupModification or Speciality. No values are given, so
 * members are numbered from 0 in declaration order: System_DbServerNotFoundOrNotAccessible is 0
 * and System_DbServerTimeoutExpired is 1. Inserting or reordering members shifts every later value
 * and changes the meaning of any stored or transmitted number, so new codes belong at the end.
 * default(SystemErrorCode) equals System_DbServerNotFoundOrNotAccessible, so an unset value cannot
 * be told apart from that code.
 */
namespace LanriZa.Infrastructure.DomainValidation
{
    public enum SystemErrorCode
    {
        System_DbServerNotFoundOrNotAccessible,
        System_DbServerTimeoutExpired,
        System_NotEnoughPermissions,
        Entity_ConcurrencyException,
        Nomenclature_CannotBeDeletedBecauseInUse,
        Lot_CommitAlreadyHasModification,
        Lot_CommitAlreadyInThisModification,
        Lot_CommitIsUnderGroupModification,
        Lot_RequiredFieldsForUpdate,
        Lot_UniqueField,
        EvaluationReport_Exist,
        EvaluationReport_CannotUpdateDepartmentInPublishedReport,
        EvaluationReport_CannotDeleteDepartmentInPublishedReport,
        Import_CannotUpdateLotWhenDifferent,
        Organization_CannotCreateLotWithoutOrganization,
        Permissions_NotEnoughIndividualPermissions,
        Permissions_NotEnoughGeneralPermissions,
        GroupModification_UnderModificationByAnotherUser,
        GroupModification_UnderModificationNotInDraftState,
        GroupModification_PartContainsRelationToBaseLotNotFromGroupModification,
        GroupModification_ScientistHasAnotherOrganization,
        GroupModification_ContainsUnfinishedChanges,
        GroupModification_ContainsFinishedChanges,
        GroupModification_Required,
        GroupModification_InvalidRequest,
        AuthorizedRepresentative_UserAndLotAreInRelationship,
        Part_CannotBeDeleted,
        Part_CannotBeErased,
        Json_WrongFormatOrFile,
        /// <summary>
        /// The System_Ems codes sit among other areas rather than with the System codes at the top,
        /// so declaration order does not group codes by area.
        /// </summary>
        System_Ems_CannotGetElectronicDocument,
        EmsApplication_CannotDeserializeStructuredData,
        System_Ems_UpdateDocCaseLinkNotSuccessful,
        System_Ems_CannotFindAuthorizedRepresentative,
        Person_UicExists,
        Person_UicEmpty,
        System_Ems_CannotInsertDuplicateDoc,
        Export_CannotExportPublicationWithoutOrganization,
        Publication_DeleteIsUnavailableRightNow,
        Project_CannotRemoveOrganization,
        RasScientist_CannotDeserialize,
        RasScientist_CannotAddAuthoriedRepresentative,
        Speciality_IsSelectedInRas,
        Speciality_RequiredFields,
        Speciality_Exists,
        Speciality_DoesNotExist,
        Speciality_CannotDeleteVerifiedSpeciality,
        Speciality_CannotDeleteSpecialityInGm,
        Speciality_CannotDeactiveUnverified,
        Speciality_CannotActiveUnverified,
        Speciality_CannotCreateSpecialityWithNoRAAccreditation,
        Speciality_CannotVerifyVerified,
        Speciality_CannotVerifySpecialityInGm,
        Speciality_NotVerified,
        OrganizationSpeciality_NoLanguage,
        OrganizationSpeciality_NotNullLanguage,
        Nsi_RequiredFields,
        Nsi_Exists,
        Nsi_EducationalQualificationsRequired,
        AccreditedResearchArea_IsSelectedInSpeciality,
        AccreditedResearchArea_SelectedOrMissingResearchArea
    }
}
