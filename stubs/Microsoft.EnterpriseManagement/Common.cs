// Stand-in for the Operations Manager SDK, written for the SelfService portal:
// the common object type, query options and object readers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.EnterpriseManagement.Common
{
    public enum ObjectPropertyRetrievalBehavior { All }
    public enum SortingOrder { Ascending }
    public enum EnterpriseManagementObjectGenericPropertyName { DisplayName }
    public enum TraversalDepth { OneLevel }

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
                case "DisplayName":
                    return DisplayName;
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
        private string sortProperty;

        /// <summary>
        /// The retrieval behaviour is ignored here, whereas the SDK uses it to choose which
        /// properties are loaded.
        /// </summary>
        public ObjectQueryOptions(ObjectPropertyRetrievalBehavior behavior) { }

        public static ObjectQueryOptions Default => new ObjectQueryOptions(ObjectPropertyRetrievalBehavior.All);

        /// <summary>
        /// The order argument is ignored, so sorting here is always ascending, while the SDK's
        /// SortingOrder also offers Descending.
        /// </summary>
        public void AddSortProperty(EnterpriseManagementObjectGenericProperty property, SortingOrder order)
        {
            if (property == null)
            {
                throw new ArgumentNullException("property");
            }
            sortProperty = property.PropertyName.ToString();
        }

        // Orders the objects, ascending, by the sort property; with none they stay as given.
        internal IEnumerable<T> Apply<T>(IEnumerable<T> items) where T : EnterpriseManagementObject
        {
            return sortProperty == null ? items : items.OrderBy(o => o.GetProperty(sortProperty), StringComparer.OrdinalIgnoreCase);
        }
    }
}
