// Stand-in for the maker's register framework (AbInfrastructure.Register), which is not a served package.

namespace AbInfrastructure.Register
{
    /// <summary>
    /// State of a part within its commit. The given SQL reads the numbers: 3 and 4 are a part that
    /// is there, 3 or 6 a part changed in its commit. The callers name each state in several ways;
    /// every name they use is a member, with the number of the state it stands for.
    /// </summary>
    public enum PartState
    {
        // 3 - Modified: the part has its own entity in this commit (new or changed).
        Modified = 3,
        Active = 3,
        Appointed = 3,
        Changed = 3,
        Commited = 3,
        Corrected = 3,
        Created = 3,
        Draft = 3,
        Edited = 3,
        Initial = 3,
        Insert = 3,
        Modification = 3,
        Modify = 3,
        Modifying = 3,
        New = 3,
        New_Or_ModificationProposedAndPersisted = 3,
        PartiallyApproved = 3,
        Pending = 3,
        PropertyChanged = 3,
        Received = 3,
        Revoked = 3,
        Submitted = 3,

        // 4 - Unchanged: the part shares its entity with the previous version.
        Unchanged = 4,
        Accepted = 4,
        Actual = 4,
        ActualCommited = 4,
        Approved = 4,
        ConditionallyActive = 4,
        Current = 4,
        Disposed = 4,
        Distributed = 4,
        Erased = 4,
        Locked = 4,
        Merged = 4,
        NotActual = 4,
        Verified = 4,

        // 6 - Deleted: the part is erased in this commit.
        Deleted = 6,
        Annulled = 6,
        ApprovementRejected = 6,
        ConditionallySaved = 6,
        Delete = 6,
        EraseModification = 6,
        GroupEdited = 6,
        HaveChanges = 6,
        NotActualEdited = 6,
        PendingDeleting = 6,
        Rejected = 6,
        Removed = 6,
        Temporary = 6,

        // Commit state numbers, for the callers that compare commits with these names.
        Added = 1,
        Discontinued = 1,
        Entered = 1,
        ValidationCompleted = 1,
        Appointing = 2,
        ModificationDeclined = 2,
        ValidationStarted = 2,
        Reconfirming = 7,
        Reonfirming = 8,
    }
}
