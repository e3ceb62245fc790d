// Stand-in for the Operations Manager SDK, written for the SelfService portal:
// the common object type, query options and object readers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.EnterpriseManagement.Common
{
    public enum ObjectPropertyRetrievalBehavior { All, None }
    public enum SortingOrder { Ascending, Descending }
    public enum EnterpriseManagementObjectGenericPropertyName { Id, Name, DisplayName, Path }
    public enum TraversalDepth { OneLevel, Recursive }

    public class EnterpriseManagementObject
    {
        internal EnterpriseManagementObject() { }

        public Guid Id { get; internal set; }
        public string Name { get; internal set; }
        public string DisplayName { get; internal set; }
        public string Path { get; internal set; }

        internal virtual string GetProperty(string name)
        {
            switch (name)
            {
                case "Id":
                    return Id.ToString();
                case "Name":
                    return Name;
                case "DisplayName":
                    return DisplayName;
                case "Path":
                    return Path;
                default:
                    throw new ArgumentException("Unknown object property '" + name + "'");
            }
        }
    }

    public interface IObjectReader<T> : IEnumerable<T>
    {
    }

    internal class ObjectReader<T> : IObjectReader<T>
    {
        private readonly List<T> items;

        public ObjectReader(List<T> items)
        {
            this.items = items;
        }

        public IEnumerator<T> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return items.GetEnumerator();
        }
    }

    public class EnterpriseManagementObjectGenericProperty
    {
        public EnterpriseManagementObjectGenericProperty(EnterpriseManagementObjectGenericPropertyName name)
        {
            PropertyName = name;
        }

        internal EnterpriseManagementObjectGenericPropertyName PropertyName { get; private set; }
    }

    public class ObjectQueryOptions
    {
        private readonly List<KeyValuePair<string, SortingOrder>> sorts = new List<KeyValuePair<string, SortingOrder>>();

        public ObjectQueryOptions(ObjectPropertyRetrievalBehavior behavior) { }

        public static ObjectQueryOptions Default => new ObjectQueryOptions(ObjectPropertyRetrievalBehavior.All);

        public void AddSortProperty(EnterpriseManagementObjectGenericProperty property, SortingOrder order)
        {
            if (property == null)
            {
                throw new ArgumentNullException("property");
            }
            sorts.Add(new KeyValuePair<string, SortingOrder>(property.PropertyName.ToString(), order));
        }

        // Orders the objects by the sort properties in the order they were added; none keeps them as given.
        internal IEnumerable<T> Apply<T>(IEnumerable<T> items) where T : EnterpriseManagementObject
        {
            IOrderedEnumerable<T> sorted = null;
            foreach (KeyValuePair<string, SortingOrder> sort in sorts)
            {
                string property = sort.Key;
                Func<T, string> key = o => o.GetProperty(property);
                bool ascending = sort.Value == SortingOrder.Ascending;
                if (sorted == null)
                {
                    sorted = ascending ? items.OrderBy(key, StringComparer.OrdinalIgnoreCase) : items.OrderByDescending(key, StringComparer.OrdinalIgnoreCase);
                }
                else
                {
                    sorted = ascending ? sorted.ThenBy(key, StringComparer.OrdinalIgnoreCase) : sorted.ThenByDescending(key, StringComparer.OrdinalIgnoreCase);
                }
            }
            return sorted ?? items;
        }
    }
}
