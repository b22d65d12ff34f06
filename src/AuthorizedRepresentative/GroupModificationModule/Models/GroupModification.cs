/*
 * Defines the group modification entity, its notes, the DTOs and intermediate projections built
 * from it, and the filter used to page through modifications. A GroupModification owns a
 * collection of GroupModificationNote rows. Each note becomes a display DTO through GetDto, which
 * resolves the author's name from EmsService. GroupModificationDto combines the modification with
 * commit details and child modification rows, while the two CommitIntermediate classes carry
 * partial commit data.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using AbInfrastructure.EntityData.Models;
using AbInfrastructure.Register;
using LanriZa.CompetitionModule.Models;
using LanriZa.ComplexModule.Models;
using LanriZa.Ems;
using LanriZa.FinancedOrganizationModule.Models;
using LanriZa.FinancedPersonModule.Models;
using LanriZa.FinancingOrganizationModule.Models;
using LanriZa.OrganizationModule;
using LanriZa.ProgramModule.Models;
using LanriZa.ProjectModule.Models;
using LanriZa.PurposeModule.Models;
using LanriZa.ResultModule.Models;
using LanriZa.ScientistModule;

namespace LanriZa.AuthorizedRepresentative.GroupModificationModule.Models {
    /// <summary>
    /// Partial commit data keyed by CommitId; BaseLotGroupModificationId is nullable, so a commit
    /// need not be tied to a group modification.
    /// </summary>
    public class CommitIntermediate {
        public int CommitId { get; set; }
        public string Name { get; set; }
        public AbInfrastructure.Register.CommitState CommitState { get; set; }
        public int? BaseLotGroupModificationId { get; set; }
        public bool MarkedNotForCommit { get; set; }
    }

    /// <summary>
    /// Like CommitIntermediate but also keyed by lot, carrying the lot's type instead of commit
    /// state and the modification link.
    /// </summary>
    public class CommitIntermediate2 {
        public int LotId { get; set; }
        public int CommitId { get; set; }
        public LotType LotType { get; set; }
        public string Name { get; set; }
        public bool MarkedNotForCommit { get; set; }
    }

    public class GroupModificationDto {
        public int Id { get; set; }
        public int LotId { get; set; }
        /// <summary>
        /// CommitId and Number are nullable here, so a modification row can exist without a commit
        /// or a number.
        /// </summary>
        public int? CommitId { get; set; }
        public AbInfrastructure.Register.CommitState CommitState { get; set; }
        public LotType LotType { get; set; }
        public int? Number { get; set; }
        public string Name { get; set; }
        public string UserCreatedName { get; set; }
        public GroupModificationState State { get; set; }
        public DateTime InitialDate { get; set; }
        public ICollection<GroupModificationNoteDto> Notes { get; set; }
        public int? BaseLotGroupModificationId { get; set; }
        public IEnumerable<ChildModificationDto> ChildModifications { get; set; }
        public bool MarkedNotForCommit { get; set; }
    }

    public class GroupModificationNote {
        public int Id { get; set; }
        public int UserId { get; set; }
        public string Note { get; set; }
        public int GroupModificationId { get; set; }
        public DateTime DateAdded { get; set; }

        /// <summary>
        /// Copies the note's text and date and calls EmsService.GetUser with UserId, so each call
        /// performs one user lookup and Operator holds that user's Fullname.
        /// </summary>
        public GroupModificationNoteDto GetDto(EmsService emsService) {
            return new GroupModificationNoteDto {
                Note = Note, DateAdded = DateAdded, Operator = emsService.GetUser(UserId).Fullname
            };
        }
    }

    public class GroupModificationNoteDto {
        public string Note { get; set; }
        public DateTime DateAdded { get; set; }
        public string Operator { get; set; }
    }

    public class GroupModification : Entity {
        public GroupModificationState State { get; set; }
        public LotType LotType { get; set; }
        public int UserId { get; set; }
        public int? AdministratedByUserId { get; set; }
        public DateTime InitialDate { get; set; }
        public DateTime? FinishDate { get; set; }
        public int LotId { get; set; }
        public int? Number { get; set; }
        public ICollection<GroupModificationNote> Notes { get; set; }

        /// <summary>
        /// Starts Notes as an empty list so notes can be added to a new entity without a null
        /// check.
        /// </summary>
        public GroupModification() {
            Notes = new List<GroupModificationNote>();
        }
    }

    public class GroupModificationFilter {
        public int Offset { get; set; }
        public int Limit { get; set; }
        public bool IsAscendingByDate { get; set; }
        public LotType? LotType { get; set; }
        public int? LotId { get; set; }
        public GroupModificationState? State { get; set; }
        public int? UserId { get; set; }
        public int? AdministratedByUserId { get; set; }
        public DateTime? SubmissionDateFrom { get; set; }
        public DateTime? SubmissionDateTo { get; set; }
        public int? GroupModificationId { get; set; }
        public bool HasOnlyInActiveAuthorizedRepresentatives { get; set; }
        public List<int> InActiveAuthorizedRepresentativeUserIds { get; set; }
        /// <summary>
        /// ModifiedParts starts as an empty list rather than null.
        /// </summary>
        public List<ModifiedPartEnum> ModifiedParts { get; set; } = new List<ModifiedPartEnum>();

        /// <summary>
        /// The defaults select the first page of 20 rows, newest first: Offset 0, Limit 20,
        /// descending by date.
        /// </summary>
        public GroupModificationFilter() {
            Offset = 0;
            Limit = 20;
            IsAscendingByDate = false;
        }
    }
}
