// Stand-in for the maker's framework (AbInfrastructure.EntityData), which is not a served package.

using System.Collections.Generic;
using AbInfrastructure.EntityData.Models;

namespace AbInfrastructure.EntityData
{
    /// <summary>
    /// Brings a tracked collection of child rows in line with incoming values: new rows are
    /// added, rows with a known Id updated (except [SkipUpdate] properties), missing rows deleted
    /// with their own children. The caller saves.
    /// </summary>
    public class UpdateCollectionService<T> where T : class, IEntity
    {
        private readonly IDbContext context;

        public UpdateCollectionService(IDbContext context)
        {
            this.context = context;
        }

        public void UpdateCollection(ICollection<T> current, IEnumerable<T> incoming)
        {
            EntityService.SyncCollection(current, typeof(T), incoming, context);
        }
    }
}
