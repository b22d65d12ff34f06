// Stand-in for the maker's framework (AbInfrastructure.EntityData), which is not a served package.

using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace AbInfrastructure.EntityData.Nomenclature
{
    public class ViewOrderService<T> : IViewOrderService<T> where T : Nomenclature
    {
        private readonly IDbContext context;

        public ViewOrderService(IDbContext context)
        {
            this.context = context;
        }

        public void ChangeViewOrder(int fromId, int toId, Expression<Func<T, bool>> filter = null)
        {
            if (fromId == toId)
                return;

            IQueryable<T> query = context.Set<T>();
            if (filter != null)
                query = query.Where(filter);

            List<T> entries = query.OrderBy(e => e.ViewOrder).ThenBy(e => e.Id).ToList();
            int fromIndex = entries.FindIndex(e => e.Id == fromId);
            int toIndex = entries.FindIndex(e => e.Id == toId);
            if (fromIndex < 0 || toIndex < 0)
                throw new ArgumentException($"Entry {(fromIndex < 0 ? fromId : toId)} is not in the list.");

            bool distinct = entries.Select(e => e.ViewOrder).Distinct().Count() == entries.Count;

            T moved = entries[fromIndex];
            List<int> orders = entries.Select(e => e.ViewOrder).ToList();
            entries.RemoveAt(fromIndex);
            entries.Insert(toIndex, moved);

            // With distinct order values only the entries between the two positions change and
            // take over the values held there; otherwise the whole list is numbered from 1.
            int first = Math.Min(fromIndex, toIndex);
            int last = Math.Max(fromIndex, toIndex);
            for (int i = distinct ? first : 0; i <= (distinct ? last : entries.Count - 1); i++)
            {
                entries[i].ViewOrder = distinct ? orders[i] : i + 1;
            }
        }
    }
}
