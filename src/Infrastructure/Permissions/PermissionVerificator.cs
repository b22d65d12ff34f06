using System;
using System.Collections.Generic;
using System.Linq;
using LanriZa.Infrastructure.Configuration;
using LanriZa.Infrastructure.DomainValidation;
using LanriZa.Infrastructure.OAuth;
using LanriZa.AuthorizedRepresentative;
using LanriZa.Portal.Models;
using LanriZa.AuthorizedRepresentative.GroupModificationModule.Models;
using SqlConnection = SqlClient.SqlConnection;
using FilesStorage.Configurations;
using Dapper;

namespace LanriZa.Infrastructure.Permissions
{
    public class PermissionVerificator
    {
        private readonly UserContext userContext;
        private readonly DomainValidator domainValidator;
        private readonly LotUserService lotUserService;
        public PermissionVerificator(UserContext userContext, DomainValidator domainValidator, LotUserService lotUserService)
        {
            this.userContext = userContext;
            this.domainValidator = domainValidator;
            this.lotUserService = lotUserService;
        }

        /// <summary>
        /// Верифицира правата на даден потребител
        /// При обществен потребител, трябва да има право за вида партида
        /// При вътрешен потребител, следва да има изрично право
        /// </summary>
        /// <param name="requiredPermission"></param>
        /// <param name="lotId"></param>
        /// <param name="lotType"></param>
        public void Verify(string requiredPermission, int lotId, Type lotType)
        {
            // Public users are checked per lot, internal users by a general permission, so
            // requiredPermission is ignored for public users.
            if (userContext.IsPublicUser)
            {
                if (!lotUserService.HasPermission(lotId, lotType))
                {
                    domainValidator.ThrowErrorMessage(SystemErrorCode.Permissions_NotEnoughIndividualPermissions);
                }
            }
            else if (userContext.Permissions.All(e => e != requiredPermission))
            {
                domainValidator.ThrowErrorMessage(SystemErrorCode.Permissions_NotEnoughGeneralPermissions);
            }
        }

		/// <summary>
		/// Verify if public user has access to the lotIds in array
		/// </summary>
		/// <param name="lotIds"></param>
		public void VerifyOrganizationLotAccess(List<int> lotIds)
		{
			if (userContext.IsPublicUser)
			{
				if (!lotUserService.HasAnyOrganizationLotPermission(lotIds))
				{
					domainValidator.ThrowErrorMessage(SystemErrorCode.Permissions_NotEnoughIndividualPermissions);
				}
			}
		}

        // Ако съществува потребителя да е оторизиран към разглежданата партида, като може да бъде директен потребител или на институция или държава
        public void VerifyAuthorizedUser(int lotId, Type lotType)
        {
            if (userContext.IsPublicUser)
            {
                if (!lotUserService.HasPermission(lotId, lotType))
                {
                    domainValidator.ThrowErrorMessage(SystemErrorCode.Permissions_NotEnoughIndividualPermissions);
                }
            }
            else
            {
                domainValidator.ThrowErrorMessage(SystemErrorCode.Permissions_NotEnoughGeneralPermissions);
            }
        }

        /// <summary>
        /// Checked for every user, public or internal.
        /// </summary>
        public void VerifyInternalUser(string requiredPermission)
        {
            if (userContext.Permissions.All(e => e != requiredPermission))
            {
                domainValidator.ThrowErrorMessage(SystemErrorCode.Permissions_NotEnoughGeneralPermissions);
            }
        }

        /// <summary>
        /// Верифицира правата на потребителя - първо проверява за типа потребител, след което за наличие на specific permission.
        /// </summary>
        /// <param name="requiredPermission"></param>
        /// <param name="userType"></param>
        public void VerifyUserTypeOrPermission(string requiredPermission, string userType)
        {
            // For public users this is a substring test on UserType, so any type whose text
            // contains userType passes.
            if (userContext.IsPublicUser)
            {
                if (!userContext.UserType.Contains((userType)))
                {
                    domainValidator.ThrowErrorMessage(SystemErrorCode.Permissions_NotEnoughIndividualPermissions);
                }
            }
            else if (userContext.Permissions.All(e => e != requiredPermission))
            {
                domainValidator.ThrowErrorMessage(SystemErrorCode.Permissions_NotEnoughGeneralPermissions);
            }
        }
        /// <summary>
        /// Verify required permissions only for internal users
        /// </summary>
        /// <param name="requiredPermission"></param>
        public void VerifyIfInternalUser(string requiredPermission)
        {
            // Public users always pass this check.
            if (!userContext.IsPublicUser && userContext.Permissions.All(e => e != requiredPermission))
            {
                domainValidator.ThrowErrorMessage(SystemErrorCode.Permissions_NotEnoughGeneralPermissions);
            }
        }

        /// <summary>
		/// Валидация на автор на групова модификация.
		/// </summary>
		/// <param name="commitId"></param>
		public void VerifySinglePartGroupModificationAuthor(int commitId, string commit)
		{
			//Валидацията се случва само за "обикновени" потребители. Групови модификации за "вътрешни" потребители не изискват нито състояние, нито автор.
			if (userContext.IsPublicUser)
			{
				// The commit name is put into the SQL as a table name; only the ids are
				// parameters.
				string sql = $@"
							select GroupModification.* from {commit}
							inner join GroupModification
								on {commit}.GroupModificationId = GroupModification.Id
							where GroupModification.UserId = @userId
								and {commit}.Id = @commitId";

				using (var connection = new SqlConnection(ConfigurationProvider.Configuration.MainDbConnectionString))
				{
					var result = connection.Query<GroupModification>(sql, new { userId = userContext.UserId, commitId = commitId });

					// No row means the commit is not in a group modification owned by this user,
					// including one with no group modification at all.
					if (result.Count() < 1)
					{
						domainValidator.ThrowErrorMessage(SystemErrorCode.GroupModification_UnderModificationByAnotherUser);
					}

					// Only a draft group modification may be changed by its author.
					if (result.First().State != GroupModificationState.Draft)
					{
						domainValidator.ThrowErrorMessage(SystemErrorCode.GroupModification_UnderModificationNotInDraftState);
					}
				}
			}
		}
		/// <summary>
		/// Валидация на автор на групова модификация.
		/// </summary>
		/// <param name="partId"></param>
		public void VerifyPartGroupModificationAuthor(int partId, string commit, string part)
		{
			//Валидацията се случва само за "обикновени" потребители. Групови модификации за "вътрешни" потребители не изискват нито състояние, нито автор.
			if (userContext.IsPublicUser)
			{
				// Part joins to its commit and then to the group modification; part and commit
				// must both be table names.
				string sql = $@"
							select GroupModification.* from {part}
							inner join {commit}
								on {part}.CommitId = {commit}.Id
							inner join GroupModification
								on {commit}.GroupModificationId = GroupModification.Id
							where GroupModification.UserId = @userId
								and {part}.Id = @partId";

				using (var connection = new SqlConnection(ConfigurationProvider.Configuration.MainDbConnectionString))
				{
					var result = connection.Query<GroupModification>(sql, new { userId = userContext.UserId, partId = partId });

					if (result.Count() < 1)
					{
						domainValidator.ThrowErrorMessage(SystemErrorCode.GroupModification_UnderModificationByAnotherUser);
					}

					if (result.First().State != GroupModificationState.Draft)
					{
						domainValidator.ThrowErrorMessage(SystemErrorCode.GroupModification_UnderModificationNotInDraftState);
					}
				}
			}
		}

		/// <summary>
		/// Валидира, че институцията от академичната титла е същата, като от груповата модификация.
		/// </summary>
		/// <param name="partId"></param>
		public void ValidateOrganizationFromAcademicTitleIsGroupModification(int partId)
		{
			// Passes when the title's organization or faculty lot equals the group modification's
			// lot.
			string sqoRelations = $@"
								select null
									from ScientistAcademicTitle
										inner join ScientistAcademicTitlePart
											on ScientistAcademicTitle.Id = ScientistAcademicTitlePart.EntityId
										inner join ScientistCommit 
											on ScientistAcademicTitlePart.CommitId = ScientistCommit.Id
										inner join GroupModification
											on GroupModification.Id = ScientistCommit.GroupModificationId 
						 where (GroupModification.LotId = ScientistAcademicTitle.OrganizationLotId or
								GroupModification.LotId = ScientistAcademicTitle.OrganizationFacultyLotId)
												 and ScientistAcademicTitlePart.Id = @partId
					";

			using (var connection = new SqlConnection(ConfigurationProvider.Configuration.MainDbConnectionString))
			{
				// Wrapped in exists so the scalar is 1 or 0 and reads as bool.
				var sql = $"select case when exists({sqoRelations}) then 1 else 0 end";

				var result = connection.ExecuteScalar<bool>(sql, new { partId = partId });

				if (!result)
				{
					domainValidator.ThrowErrorMessage(SystemErrorCode.GroupModification_PartContainsRelationToBaseLotNotFromGroupModification);
				}
			}
		}
    }
}
