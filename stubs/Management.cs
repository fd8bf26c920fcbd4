// Stand-in for WMI (System.Management), whose searcher throws NotImplementedException under Mono.
// The host's side fills the table of instances per class with SetInstances; a query returns the
// instances of the class named after FROM.
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace System.Management
{
    public sealed class ManagementScope
    {
        /// <summary>
        /// The path is ignored in this stub, unlike System.Management, where the scope sets the WMI
        /// namespace a query runs in.
        /// </summary>
        public ManagementScope(string path)
        {
        }
    }

    public sealed class ObjectQuery
    {
        public ObjectQuery(string queryString)
        {
            QueryString = queryString;
        }

        public string QueryString { get; private set; }
    }

    public sealed class ManagementObject : IDisposable
    {
        private readonly IDictionary<string, object> properties;

        public ManagementObject(IDictionary<string, object> properties)
        {
            this.properties = properties;
        }

        public object this[string propertyName]
        {
            get { return properties[propertyName]; }
        }

        public void Dispose()
        {
        }
    }

    public sealed class ManagementObjectCollection : ReadOnlyCollection<ManagementObject>, IDisposable
    {
        internal ManagementObjectCollection(IList<ManagementObject> list)
            : base(list)
        {
        }

        public void Dispose()
        {
        }
    }

    public sealed class ManagementObjectSearcher : IDisposable
    {
        private static readonly ConcurrentDictionary<string, ManagementObject[]> instances =
            new ConcurrentDictionary<string, ManagementObject[]>(StringComparer.OrdinalIgnoreCase);

        private readonly ObjectQuery query;

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            this.query = query;
        }

        /// <summary>
        /// The host's side: the instances of a class from now on.
        /// </summary>
        public static void SetInstances(string className, params ManagementObject[] objects)
        {
            instances[className] = objects;
        }

        public ManagementObjectCollection Get()
        {
            string[] words = query.QueryString.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            int from = Array.FindIndex(words, word => word.Equals("FROM", StringComparison.OrdinalIgnoreCase));
            ManagementObject[] found;
            // Any WHERE clause is ignored here and every instance set for the class is returned,
            // unlike WMI, which filters by it.
            if (from == -1 || from + 1 >= words.Length || !instances.TryGetValue(words[from + 1], out found))
            {
                found = new ManagementObject[0];
            }
            return new ManagementObjectCollection(found);
        }

        public void Dispose()
        {
        }
    }
}
