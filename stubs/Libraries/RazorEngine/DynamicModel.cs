// Stands in for RazorEngine's dynamic model wrapper (RazorEngine is not served): lets compiled
// templates read the members of models whose types they cannot see, such as anonymous objects.
using System;
using System.Collections;
using System.Dynamic;
using System.Linq;
using System.Reflection;

namespace RazorEngine.Templating
{
    public class DynamicModel : DynamicObject
    {
        private readonly object target;

        private DynamicModel(object target)
        {
            this.target = target;
        }

        /// <summary>
        /// Values of types a template cannot reach (not public) and collections (whose items may
        /// be such values) are wrapped, others are returned as they are.
        /// </summary>
        public static object Wrap(object value)
        {
            if (value == null || value is DynamicModel || value is IDynamicMetaObjectProvider || value is string) return value;
            if (value.GetType().IsVisible && !(value is IEnumerable)) return value;
            return new DynamicModel(value);
        }

        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            var flags = BindingFlags.Public | BindingFlags.Instance | (binder.IgnoreCase ? BindingFlags.IgnoreCase : 0);
            var type = target.GetType();
            var property = type.GetProperty(binder.Name, flags);
            if (property != null && property.GetIndexParameters().Length == 0)
            {
                result = Wrap(property.GetValue(target, null));
                return true;
            }
            var field = type.GetField(binder.Name, flags);
            if (field != null)
            {
                result = Wrap(field.GetValue(target));
                return true;
            }
            result = null;
            return false;
        }

        public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
        {
            var method = target.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(m => m.Name == binder.Name && m.GetParameters().Length == args.Length);
            if (method == null)
            {
                result = null;
                return false;
            }
            result = Wrap(method.Invoke(target, args));
            return true;
        }

        public override bool TryGetIndex(GetIndexBinder binder, object[] indexes, out object result)
        {
            var list = target as IList;
            if (list != null && indexes.Length == 1 && indexes[0] is int)
            {
                result = Wrap(list[(int)indexes[0]]);
                return true;
            }
            var indexer = target.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(p => p.GetIndexParameters().Length == indexes.Length);
            if (indexer == null)
            {
                result = null;
                return false;
            }
            result = Wrap(indexer.GetValue(target, indexes));
            return true;
        }

        public override bool TryConvert(ConvertBinder binder, out object result)
        {
            if (binder.Type.IsInstanceOfType(target))
            {
                result = binder.Type == typeof(IEnumerable) ? ((IEnumerable)target).Cast<object>().Select(Wrap) : target;
                return true;
            }
            result = null;
            return false;
        }

        public override string ToString()
        {
            return target.ToString();
        }
    }
}
