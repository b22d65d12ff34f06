/*
 * Maps each LotType value to the CLR types of its lot and commit entities and to a name string, as
 * extension methods on the enum. GetLotType and GetCommitType cover the same eleven lot types and
 * return typeof(object) for any other value instead of throwing, so callers must check for that
 * result. GetLotName covers only six of them and throws for the rest, including Competition,
 * Program, Project, Purpose and Result.
 */
using System;
using AbInfrastructure.Register;
using LanriZa.ComplexModule.Models;
using LanriZa.FinancedOrganizationModule.Models;
using LanriZa.FinancedPersonModule.Models;
using LanriZa.FinancingOrganizationModule.Models;
using LanriZa.OrganizationModule;
using LanriZa.ResultModule.Models;
using LanriZa.ScientistModule;

namespace LanriZa.AuthorizedRepresentative.GroupModificationModule.Models {
    public static class LotTypeExtension {
        /// <summary>
        /// Returns the lot entity type for lotType; for example LotType.Scientist gives
        /// typeof(ScientistLot), and a value outside the eleven cases gives typeof(object).
        /// </summary>
        public static Type GetLotType(this LotType lotType) {
            switch (lotType) {
                case LotType.ScientificOrganization:
                    return typeof(OrganizationLot);
                case LotType.FinancedOrganization:
                    return typeof(FinancedOrganizationLot);
                case LotType.Competition:
                    return typeof(LanriZa.CompetitionModule.Models.CompetitionLot);
                case LotType.Complex:
                    return typeof(ComplexLot);
                case LotType.FinancedPerson:
                    return typeof(FinancedPersonLot);
                case LotType.FinancingOrganization:
                    return typeof(FinancingOrganizationLot);
                case LotType.Program:
                    return typeof(LanriZa.ProgramModule.Models.ProgramLot);
                case LotType.Project:
                    return typeof(LanriZa.ProjectModule.Models.ProjectLot);
                case LotType.Purpose:
                    return typeof(LanriZa.PurposeModule.Models.PurposeLot);
                case LotType.Result:
                    return typeof(ResultLot);
                case LotType.Scientist:
                    return typeof(ScientistLot);
                // Any unlisted value, such as an integer cast to LotType that matches no member,
                // ends here.
                default:
                    return typeof(object);
            }
        }

        /// <summary>
        /// Returns a fixed name for the six base lot types; for example
        /// LotType.ScientificOrganization yields "Organization", not its enum name, while
        /// FinancedPerson yields "FinancedPerson".
        /// </summary>
        public static string GetLotName(this LotType lotType) {
            // The empty starting value is never returned, because every case either assigns a name
            // or throws.
            var lotname = "";
            switch (lotType) {
                case LotType.ScientificOrganization:
                    lotname = "Organization";
                    break;
                case LotType.Scientist:
                    lotname = "Scientist";
                    break;
                case LotType.FinancedPerson:
                    lotname = "FinancedPerson";
                    break;
                case LotType.FinancingOrganization:
                    lotname = "FinancingOrganization";
                    break;
                case LotType.FinancedOrganization:
                    lotname = "FinancedOrganization";
                    break;
                case LotType.Complex:
                    lotname = "Complex";
                    break;
                // Competition, Program, Project, Purpose, Result and any other value reach this
                // branch and throw a plain Exception, so callers must pass a base lot type.
                default:
                    throw new Exception("Looking for lotType that isnt base");
            }
            return lotname;
        }
        /// <summary>
        /// Mirrors GetLotType case by case for commit entities; for example LotType.Result gives
        /// typeof(ResultCommit), and unlisted values again give typeof(object) rather than an
        /// exception.
        /// </summary>
        public static Type GetCommitType(this LotType lotType) {
            switch (lotType) {
                case LotType.ScientificOrganization:
                    return typeof(OrganizationCommit);
                case LotType.FinancedOrganization:
                    return typeof(LanriZa.FinancedOrganizationModule.Models.FinancedOrganizationCommit);
                case LotType.Competition:
                    return typeof(LanriZa.CompetitionModule.Models.CompetitionCommit);
                case LotType.Complex:
                    return typeof(LanriZa.ComplexModule.Models.ComplexCommit);
                case LotType.FinancedPerson:
                    return typeof(LanriZa.FinancedPersonModule.Models.FinancedPersonCommit);
                case LotType.FinancingOrganization:
                    return typeof(LanriZa.FinancingOrganizationModule.Models.FinancingOrganizationCommit);
                case LotType.Program:
                    return typeof(LanriZa.ProgramModule.Models.ProgramCommit);
                case LotType.Project:
                    return typeof(LanriZa.ProjectModule.Models.ProjectCommit);
                case LotType.Purpose:
                    return typeof(LanriZa.PurposeModule.Models.PurposeCommit);
                case LotType.Result:
                    return typeof(ResultCommit);
                case LotType.Scientist:
                    return typeof(ScientistCommit);
                default:
                    return typeof(object);
            }
        }
    }
}
