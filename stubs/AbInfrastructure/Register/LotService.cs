// Stand-in for the maker's register framework (AbInfrastructure.Register), which is not a served package.

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using AbInfrastructure.EntityData;
using AbInfrastructure.EntityData.Models;

namespace AbInfrastructure.Register
{
    /// <summary>
    /// The life of a lot's commits. A lot has one current commit: Draft until it is first entered,
    /// then Actual, or Erased. A modification (also an erase or revert-erase modification) is a new
    /// commit beside it; while it is open the actual commit is ActualWithModification. Entering the
    /// modification makes it the current commit and the previous one Historic; cancelling drops it.
    /// The methods change tracked rows; the caller's SaveChanges stores them, except Create, which
    /// saves so that the new keys are known.
    /// </summary>
    public class LotService<TLot, TCommit>
        where TLot : Lot, new()
        where TCommit : Commit, IEntityIncludes<TCommit>, new()
    {
        private readonly IDbContext context;

        public LotService(IDbContext context)
        {
            this.context = context;
        }

        /// <summary>
        /// Creates a lot and its first commit (Draft) and saves both. Without a number the lot gets
        /// the register's last number + 1.
        /// </summary>
        public TCommit Create(int userId, int? number = null)
        {
            var lot = new TLot
            {
                Number = number ?? (context.Set<TLot>().Max(l => (int?)l.Number) ?? 0) + 1
            };
            context.Set<TLot>().Add(lot);
            context.SaveChanges();

            var commit = new TCommit
            {
                LotId = lot.Id,
                State = CommitState.Draft,
                CommitUserId = userId
            };
            context.Set<TCommit>().Add(commit);
            context.SaveChanges();

            return commit;
        }

        /// <summary>
        /// Removes the lot with all its commits, their parts and the parts' entities.
        /// </summary>
        public void Delete(int lotId)
        {
            var commits = new TCommit().GetAggregateRootIncludes(context).Where(c => c.LotId == lotId).ToList();
            var entities = new List<object>();

            foreach (var commit in commits)
            {
                foreach (var part in PartsOf(commit))
                {
                    var entity = PartAccess.GetEntity(part);
                    if (entity != null && !entities.Contains(entity))
                        entities.Add(entity);
                    context.Set(part.GetType()).Remove(part);
                }
                context.Set<TCommit>().Remove(commit);
            }

            foreach (var entity in entities)
                EntityService.RemoveComplexEntity(entity, context);

            var lot = context.Set<TLot>().Find(lotId);
            if (lot != null)
                context.Set<TLot>().Remove(lot);
        }

        /// <summary>
        /// Opens a modification of the lot's actual commit. The new commit (Modification) carries
        /// the actual commit's own values; its parts are copied by the caller.
        /// </summary>
        public TCommit StartModification(int lotId, int userId)
        {
            var actual = SingleInState(lotId, CommitState.Actual, "an actual commit");

            var commit = CopyOf(actual, CommitState.Modification);
            commit.CommitUserId = userId;
            actual.State = CommitState.ActualWithModification;

            context.Set<TCommit>().Add(commit);
            return commit;
        }

        /// <summary>
        /// Drops an open modification: the commit is removed (its parts are cancelled by the
        /// caller) and the commit it was opened from is current again. Returns that commit.
        /// </summary>
        public TCommit CancelModification(TCommit modificationCommit)
        {
            if (!IsOpen(modificationCommit.State))
                throw new InvalidOperationException($"Commit {modificationCommit.Id} is not an open modification.");

            var source = RegisterQueries.SourceCommit(context.Set<TCommit>(), modificationCommit);

            if (source != null && source.State == CommitState.ActualWithModification)
                source.State = CommitState.Actual;

            context.Set<TCommit>().Remove(modificationCommit);
            return source;
        }

        /// <summary>
        /// Enters the lot's unfinished commit (the draft or the open modification) and returns it.
        /// commit gives the lot and may give the entry date and user. An erase or revert-erase
        /// modification is entered as such.
        /// </summary>
        public TCommit FinishModification(TCommit commit)
        {
            var target = SingleUnfinished(commit.LotId);

            switch (target.State)
            {
                case CommitState.EraseModification:
                    return FinishModificationErase(commit);
                case CommitState.RevertEraseModification:
                    return FinishModificationRevertErase(commit);
            }

            var previous = context.Set<TCommit>()
                .SingleOrDefault(c => c.LotId == target.LotId && c.State == CommitState.ActualWithModification);
            if (previous != null)
                previous.State = CommitState.Historic;

            Enter(target, commit, CommitState.Actual);
            return target;
        }

        /// <summary>
        /// Enters an erase modification: the lot's modification commit becomes Erased and the
        /// actual commit Historic.
        /// </summary>
        public TCommit FinishModificationErase(TCommit commit)
        {
            var target = SingleUnfinished(commit.LotId);

            var previous = context.Set<TCommit>()
                .SingleOrDefault(c => c.LotId == target.LotId && c.State == CommitState.ActualWithModification);
            if (previous != null)
                previous.State = CommitState.Historic;

            Enter(target, commit, CommitState.Erased);
            return target;
        }

        /// <summary>
        /// Enters a revert-erase modification: the lot's modification commit becomes Actual and the
        /// erased commit Historic.
        /// </summary>
        public TCommit FinishModificationRevertErase(TCommit commit)
        {
            var target = SingleUnfinished(commit.LotId);

            var erased = context.Set<TCommit>()
                .SingleOrDefault(c => c.LotId == target.LotId && c.Id != target.Id && c.State == CommitState.Erased);
            if (erased != null)
                erased.State = CommitState.Historic;

            Enter(target, commit, CommitState.Actual);
            return target;
        }

        /// <summary>
        /// Erases the lot at once: a new entered commit (Erased) follows the actual one, which
        /// becomes Historic. The caller copies the parts and sets the entry date and user.
        /// </summary>
        public TCommit EraseModification(int lotId)
        {
            var actual = SingleInState(lotId, CommitState.Actual, "an actual commit");

            var commit = CopyOf(actual, CommitState.Erased);
            commit.Number = NextNumber(lotId);
            actual.State = CommitState.Historic;

            context.Set<TCommit>().Add(commit);
            return commit;
        }

        /// <summary>
        /// Restores an erased lot at once: a new entered commit (Actual) follows the erased one,
        /// which becomes Historic. The caller copies the parts and sets the entry date and user.
        /// </summary>
        public TCommit RevertEraseModification(int lotId)
        {
            var erased = SingleInState(lotId, CommitState.Erased, "an erased commit");

            var commit = CopyOf(erased, CommitState.Actual);
            commit.Number = NextNumber(lotId);
            erased.State = CommitState.Historic;

            context.Set<TCommit>().Add(commit);
            return commit;
        }

        /// <summary>
        /// Opens a revert-erase modification of an erased lot, entered later by
        /// FinishModificationRevertErase. The caller copies the parts.
        /// </summary>
        public TCommit StartModificationRevertErase(int lotId, int userId)
        {
            var erased = SingleInState(lotId, CommitState.Erased, "an erased commit");
            if (context.Set<TCommit>().Any(c => c.LotId == lotId && (c.State == CommitState.Modification
                    || c.State == CommitState.EraseModification || c.State == CommitState.RevertEraseModification)))
                throw new InvalidOperationException($"Lot {lotId} already has an open modification.");

            var commit = CopyOf(erased, CommitState.RevertEraseModification);
            commit.CommitUserId = userId;

            context.Set<TCommit>().Add(commit);
            return commit;
        }

        /// <summary>
        /// The lot's open modification commit with everything its aggregate includes.
        /// </summary>
        public TCommit GetModificationCommit(int lotId)
        {
            var commit = new TCommit().GetAggregateRootIncludes(context)
                .SingleOrDefault(c => c.LotId == lotId && (c.State == CommitState.Modification
                    || c.State == CommitState.EraseModification || c.State == CommitState.RevertEraseModification));
            if (commit == null)
                throw new InvalidOperationException($"Lot {lotId} has no open modification.");
            return commit;
        }

        private TCommit SingleInState(int lotId, CommitState state, string what)
        {
            var commit = context.Set<TCommit>().SingleOrDefault(c => c.LotId == lotId && c.State == state);
            if (commit == null)
                throw new InvalidOperationException($"Lot {lotId} has no {what}.");
            return commit;
        }

        private TCommit SingleUnfinished(int lotId)
        {
            var commit = context.Set<TCommit>().SingleOrDefault(c => c.LotId == lotId && (c.State == CommitState.Draft
                || c.State == CommitState.Modification || c.State == CommitState.EraseModification
                || c.State == CommitState.RevertEraseModification));
            if (commit == null)
                throw new InvalidOperationException($"Lot {lotId} has no commit to enter.");
            return commit;
        }

        private void Enter(TCommit target, TCommit given, CommitState state)
        {
            target.State = state;
            target.Number = NextNumber(target.LotId);
            target.CommitDate = given.CommitDate ?? target.CommitDate ?? DateTime.Now;
            target.CommitUserId = given.CommitUserId ?? target.CommitUserId;
        }

        private static bool IsOpen(CommitState state)
        {
            return state == CommitState.Modification || state == CommitState.EraseModification
                || state == CommitState.RevertEraseModification;
        }

        private int NextNumber(int lotId)
        {
            return (context.Set<TCommit>().Where(c => c.LotId == lotId).Max(c => c.Number) ?? 0) + 1;
        }

        /// <summary>
        /// A new commit of the same lot with the source's own values (not its key, version, state,
        /// number, entry date or navigations).
        /// </summary>
        private static TCommit CopyOf(TCommit source, CommitState state)
        {
            var copy = new TCommit();
            foreach (var property in typeof(TCommit).GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (!property.CanRead || !property.CanWrite || property.GetIndexParameters().Length != 0)
                    continue;
                if (property.Name == nameof(Commit.Id) || property.Name == nameof(Commit.Version) || property.Name == nameof(Commit.State)
                    || property.Name == nameof(Commit.Number) || property.Name == nameof(Commit.CommitDate))
                    continue;

                var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                if (type.IsValueType || type == typeof(string))
                    property.SetValue(copy, property.GetValue(source, null), null);
            }

            copy.State = state;
            return copy;
        }

        /// <summary>
        /// The loaded parts of a commit: its single parts and the entries of its part collections.
        /// </summary>
        private static IEnumerable<object> PartsOf(TCommit commit)
        {
            foreach (var property in typeof(TCommit).GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (property.GetIndexParameters().Length != 0)
                    continue;

                if (PartAccess.IsPartType(property.PropertyType))
                {
                    var part = property.GetValue(commit, null);
                    if (part != null)
                        yield return part;
                }
                else if (property.PropertyType.IsGenericType
                         && property.PropertyType.GetGenericArguments().Length == 1
                         && PartAccess.IsPartType(property.PropertyType.GetGenericArguments()[0])
                         && property.GetValue(commit, null) is IEnumerable parts)
                {
                    foreach (var part in parts.Cast<object>().ToList())
                        yield return part;
                }
            }
        }
    }
}
