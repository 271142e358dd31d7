// Stand-in for System.DirectoryServices.DirectorySearcher and its results (framework ADSI
// wrapper): a subtree search below the search root over the LDAP transport in Ldap.cs.
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Novell.Directory.Ldap;

namespace System.DirectoryServices
{
    public class DirectorySearcher : IDisposable
    {
        public DirectorySearcher(DirectoryEntry searchRoot) { SearchRoot = searchRoot; }

        public DirectoryEntry SearchRoot { get; set; }
        public string Filter { get; set; } = "(objectClass=*)";
        /// <summary>Kept for the callers; every result is returned whatever the page size.</summary>
        public int PageSize { get; set; }
        public StringCollection PropertiesToLoad { get; } = new StringCollection();

        public SearchResult FindOne() => FindAll().Cast<SearchResult>().FirstOrDefault();

        /// <summary>
        /// Unlike the framework, which pages through an open search, this reads every entry into a
        /// list and closes its connection before returning; the scope is always subtree, with no
        /// SearchScope to change it.
        /// </summary>
        public SearchResultCollection FindAll()
        {
            string filter = Filter.TrimStart().StartsWith("(") ? Filter : "(" + Filter + ")";
            string[] attributes = PropertiesToLoad.Count == 0 ? null : PropertiesToLoad.Cast<string>().ToArray();
            LdapConnection connection = SearchRoot.Open(out string dn);
            try
            {
                return new SearchResultCollection(Ldap.Search(connection, dn, LdapConnection.SCOPE_SUB, filter, attributes)
                    .Select(e => new SearchResult(SearchRoot.Child(e.DN, null, null), Ldap.Values(e))).ToList());
            }
            finally { Ldap.Close(connection); }
        }

        public void Dispose() { }
    }

    public class SearchResultCollection : IEnumerable, IDisposable
    {
        private readonly List<SearchResult> results;

        internal SearchResultCollection(List<SearchResult> results) { this.results = results; }

        public int Count => results.Count;
        public IEnumerator GetEnumerator() => results.GetEnumerator();
        /// <summary>
        /// Empty here; the framework's Dispose frees the search handle behind the results.
        /// </summary>
        public void Dispose() { }
    }

    public class SearchResult
    {
        private readonly DirectoryEntry entry;

        internal SearchResult(DirectoryEntry entry, Dictionary<string, List<object>> values)
        {
            this.entry = entry;
            Properties = new ResultPropertyCollection(values);
        }

        public ResultPropertyCollection Properties { get; }

        public DirectoryEntry GetDirectoryEntry() => new DirectoryEntry(entry.Path, entry.Username, entry.Password, entry.AuthenticationType);
    }

    public class ResultPropertyCollection
    {
        private readonly Dictionary<string, List<object>> values;

        internal ResultPropertyCollection(Dictionary<string, List<object>> values) { this.values = values; }

        public ResultPropertyValueCollection this[string name] =>
            new ResultPropertyValueCollection(values.TryGetValue(name, out List<object> v) ? v : new List<object>());
    }

    public class ResultPropertyValueCollection : IEnumerable
    {
        private readonly List<object> values;

        internal ResultPropertyValueCollection(List<object> values) { this.values = values; }

        public object this[int index] => values[index];
        public int Count => values.Count;
        public IEnumerator GetEnumerator() => values.GetEnumerator();
    }
}
