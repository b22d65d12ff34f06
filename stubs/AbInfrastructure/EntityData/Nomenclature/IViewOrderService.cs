// Stand-in for the maker's framework (AbInfrastructure.EntityData), which is not a served package.

using System;
using System.Linq.Expressions;

namespace AbInfrastructure.EntityData.Nomenclature
{
    /// <summary>
    /// Changes the position of an entry in a reference list.
    /// </summary>
    public interface IViewOrderService<T> where T : Nomenclature
    {
        /// <summary>
        /// Moves entry fromId to the position of entry toId; the entries between them shift by
        /// one. Only entries matching filter take part (all when it is null). The caller saves.
        /// </summary>
        void ChangeViewOrder(int fromId, int toId, Expression<Func<T, bool>> filter = null);
    }
}
