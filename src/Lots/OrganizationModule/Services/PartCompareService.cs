/*
 * Finds differences between two objects by reflection and returns them as pairs of a property name
 * and a tuple of (first, second) values. CompareObjects runs PartCompare over the plain and nested
 * properties. It then matches the items of each ICollection<> property by Id through CompareList,
 * prefixing those keys with the collection name and a dot. PartCompare recurses into nested
 * objects. CompareList reports only added or removed items by their key-compare properties, and
 * DistinctCollectionTupleValues then drops mirrored pairs.
 */
using AbInfrastructure.EntityData.Models;
using LanriZa.Infrastructure.Attributes;
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Reflection;

namespace LanriZa.Lots.OrganizationModule.Services
{
    public class PartCompareService
    {
        /// <summary>
        /// Item1 of each tuple comes from modified and Item2 from actual.
        /// </summary>
        public List<KeyValuePair<string, Tuple<object, object>>> CompareObjects<T>(T modified, T actual) where T : class
        {
            var differences = this.PartCompare(modified, actual);
            var additionalProperties = modified.GetType().GetProperties().Where(property => typeof(IEnumerable).IsAssignableFrom(property.PropertyType)).ToList();
            foreach (var property in additionalProperties)
            {
                var propType = property.PropertyType;
                // Only properties declared exactly as ICollection<T> are compared item by item;
                // strings and other enumerables are passed over here.
                if (propType.IsGenericType && propType.GetGenericTypeDefinition() == typeof(ICollection<>))
                {
                    var modifiedList = property.GetValue(modified, null) as IList;
                    var actualList = property.GetValue(actual, null) as IList;
                    // Keys are prefixed, so a Name difference inside a collection property called
                    // Items is reported as Items.Name.
                    var collectionDifferences = this.CompareList(modifiedList.Cast<IEntity>().ToList(), actualList.Cast<IEntity>().ToList(), $"{property.Name}.");
                    differences = differences.Concat(collectionDifferences).ToList();
                }
            }            
            return differences;
        }

        /// <summary>
        /// Keys from nested objects carry only the inner property name, without the name of the
        /// property that holds the nested object.
        /// </summary>
        public List<KeyValuePair<string, Tuple<object, object>>> PartCompare<T>(T first, T second) where T : class
        {
            var differences = new List<KeyValuePair<string, Tuple<object, object>>>();
            // Properties are read from whichever object is not null, so a missing side simply
            // yields null values.
            var propInfoList = (first ?? second).GetType().GetProperties();
            foreach (var fi in propInfoList)
            {
                var firstObj = first == null ? null : fi.GetValue(first, null);
                var secondObj = second == null ? null : fi.GetValue(second, null);
                // Null and empty strings count as equal; any other change of text is reported.
                if (fi.PropertyType == typeof(string))
                {
                    if (!string.IsNullOrEmpty(firstObj as string) || !string.IsNullOrEmpty(secondObj as string))
                    {
                        CompareObject(firstObj, secondObj, fi);
                    }
                }
                else if (fi.Name != nameof(IEntity.Id) && fi.Name != "Version")
                {
                    // Nullable types other than int?, decimal? and DateTime? (e.g. bool?) fall
                    // through to the recursive branch instead of value comparison.
                    if (fi.PropertyType.IsPrimitive || typeof(int?) == fi.PropertyType || typeof(decimal?) == fi.PropertyType || typeof(DateTime) == fi.PropertyType || typeof(DateTime?) == fi.PropertyType)
                    {
                        // Id and Version never reach this check or the recursion, so a changed key
                        // or version is never reported as a difference.
                        CompareObject(firstObj, secondObj, fi);
                    }
                    else if (!SkipUpdateAttribute.IsDeclared(fi) && !SkipPropertyCompareAttribute.IsDeclared(fi) && !typeof(IEnumerable).IsAssignableFrom(fi.PropertyType))
                    {
                        // Recursion reads properties from the type of whichever object is set; the
                        // other side's values are then null.
                        if (firstObj != null || secondObj != null)
                        {
                            // Collections and properties marked SkipUpdate or SkipPropertyCompare
                            // are not recursed into; the nested differences are appended to this
                            // level's list.
                            differences = differences.Concat(PartCompare<object>(firstObj,secondObj)).ToList();
                        }
                    }
                }

                // Captures differences, first and second from the enclosing call and re-reads the
                // property from both objects for each entry; when both sides are null nothing is
                // added.
                void CompareObject(object obj1, object obj2, PropertyInfo info)
                {
                    if (obj1 != null && obj2 != null)
                    {
                        if (!obj1.Equals(obj2))
                        {
                            differences.Add(new KeyValuePair<string, Tuple<object, object>>(info.Name, new Tuple<object, object>(info.GetValue(first, null), info.GetValue(second, null))));
                        }
                    }
                    else if (obj1 != null && obj2 == null)
                    {
                        differences.Add(new KeyValuePair<string, Tuple<object, object>>(info.Name, new Tuple<object, object>(info.GetValue(first, null), null)));
                    }
                    else if (obj1 == null && obj2 != null)
                    {
                        differences.Add(new KeyValuePair<string, Tuple<object, object>>(info.Name, new Tuple<object, object>(null, info.GetValue(second, null))));
                    }
                }
            }
            return differences;
        }

        /// <summary>
        /// Items are matched only by Id, so an item present in both lists is not inspected and
        /// changes inside it are not reported.
        /// </summary>
        public List<KeyValuePair<string, Tuple<object, object>>> CompareList<T>(List<T> newItems, List<T> originalItems, string collectionKey = "") where T : IEntity
        {
            var differences = new List<KeyValuePair<string, Tuple<object, object>>>();

            // Each removed item gives (null, value) for every property marked KeyCompareProperty,
            // and each added item gives (value, null).
            var removedElements = originalItems.Where(originalItem => !newItems.Any(newItem => newItem.Id == originalItem.Id)).ToList();
            foreach (var item in removedElements)
            {
                foreach (var prop in item.GetType().GetProperties().Where(t => KeyComparePropertyAttribute.IsDeclared(t)))
                {
                    differences.Add(new KeyValuePair<string, Tuple<object, object>>(collectionKey + prop.Name, new Tuple<object, object>(null, prop.GetValue(item, null))));
                }
            }

            var addedElemements = newItems.Where(newItem => !originalItems.Any(originalItem => originalItem.Id == newItem.Id)).ToList();
            foreach (var item in addedElemements)
            {
                foreach (var prop in item.GetType().GetProperties().Where(t => KeyComparePropertyAttribute.IsDeclared(t)))
                {
                    differences.Add(new KeyValuePair<string, Tuple<object, object>>(collectionKey + prop.Name, new Tuple<object, object>(prop.GetValue(item, null), null)));
                }
            }
            // Example: a removed item with Name "X" gives (null, "X") and an added one with the
            // same Name gives ("X", null); the filter drops both, so replacing an item with an
            // equal one reports nothing.
            return DistinctCollectionTupleValues(differences);
        }

        private List<KeyValuePair<string, Tuple<object, object>>> DistinctCollectionTupleValues(List<KeyValuePair<string, Tuple<object, object>>> differences)
        {
            var distinctDifferences = new List<KeyValuePair<string, Tuple<object, object>>>();
            differences.ForEach(item =>
            {
                // An entry is kept only if no entry with the same key holds its two values
                // swapped; an entry whose values are equal, such as (null, null) from a null key
                // property, matches itself and is always dropped.
                if (!differences.Any(t => t.Key.Equals(item.Key) && Equals(item.Value.Item1, t.Value.Item2) && Equals(item.Value.Item2, t.Value.Item1)))
                {
                    distinctDifferences.Add(item);
                }
            });
            return distinctDifferences;
        }
    }
}
