// Stand-in for System.DirectoryServices.DirectoryEntry and its collections (framework ADSI
// wrapper): an entry is read on first use of Properties and written by CommitChanges, over the
// LDAP transport in Ldap.cs. Values come back as strings, SIDs and GUIDs as byte arrays.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Novell.Directory.Ldap;

namespace System.DirectoryServices
{
    [Flags]
    public enum AuthenticationTypes
    {
        Secure = 1,
        Sealing = 128
    }

    public class DirectoryEntry : IDisposable
    {
        private PropertyCollection properties;
        private string newClassName;

        public DirectoryEntry() { }
        public DirectoryEntry(string path, string username, string password) : this(path, username, password, AuthenticationTypes.Secure) { }
        public DirectoryEntry(string path, string username, string password, AuthenticationTypes authenticationType)
        {
            Path = path;
            Username = username;
            Password = password;
            AuthenticationType = authenticationType;
        }

        public string Path { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public AuthenticationTypes AuthenticationType { get; set; } = AuthenticationTypes.Secure;

        public PropertyCollection Properties => properties ?? (properties = Load());
        public DirectoryEntries Children => new DirectoryEntries(this);

        public string SchemaClassName => newClassName ?? Properties["objectClass"].Cast<object>().LastOrDefault()?.ToString();

        public string NativeGuid
        {
            get
            {
                var guid = Properties["objectGUID"].Value as byte[];
                return guid == null ? null : BitConverter.ToString(guid).Replace("-", string.Empty).ToLowerInvariant();
            }
        }

        internal string Server { get { Ldap.ParsePath(Path, out string server, out _); return server; } }

        internal LdapConnection Open(out string dn)
        {
            Ldap.ParsePath(Path, out string server, out dn);
            // AuthenticationType is not passed on, so Secure and Sealing change nothing about the
            // bind here, unlike the framework entry.
            LdapConnection connection = Ldap.Open(server, Username, Password);
            dn = Ldap.Resolve(connection, dn);
            return connection;
        }

        internal DirectoryEntry Child(string dn, string className, Dictionary<string, List<object>> values)
        {
            var child = new DirectoryEntry("LDAP://" + (Server.Length > 0 ? Server + "/" : string.Empty) + dn, Username, Password, AuthenticationType);
            child.newClassName = className;
            if (values != null) child.properties = new PropertyCollection(values);
            else if (className != null) child.properties = new PropertyCollection(new Dictionary<string, List<object>>());
            return child;
        }

        private PropertyCollection Load()
        {
            LdapConnection connection = Open(out string dn);
            try { return new PropertyCollection(Ldap.Values(connection.Read(dn))); }
            finally { Ldap.Close(connection); }
        }

        /// <summary>Adds a new entry with its class and values, or replaces the changed values of an existing one.</summary>
        public void CommitChanges()
        {
            if (properties == null) return;
            LdapConnection connection = Open(out string dn);
            try
            {
                if (newClassName != null)
                {
                    var attributes = new LdapAttributeSet { new LdapAttribute("objectClass", newClassName) };
                    foreach (var property in properties.Values.Where(v => v.Count > 0))
                        attributes.Add(Ldap.Attribute(property.Name, property.Values));
                    connection.Add(new LdapEntry(dn, attributes));
                    newClassName = null;
                }
                else
                {
                    LdapModification[] changes = properties.Values.Where(v => v.Changed)
                        .Select(v => new LdapModification(LdapModification.REPLACE, Ldap.Attribute(v.Name, v.Values))).ToArray();
                    if (changes.Length > 0) connection.Modify(dn, changes);
                }
                // Drops the cache, so the next read of Properties goes back to the server, whereas
                // the framework entry keeps its property cache after a commit.
                properties = null;
            }
            finally { Ldap.Close(connection); }
        }

        public void Dispose() { }
    }

    public class DirectoryEntries : IEnumerable
    {
        private readonly DirectoryEntry parent;

        internal DirectoryEntries(DirectoryEntry parent) { this.parent = parent; }

        /// <summary>A new child, written to the directory by its CommitChanges.</summary>
        public DirectoryEntry Add(string name, string schemaClassName)
        {
            LdapConnection connection = parent.Open(out string dn);
            Ldap.Close(connection);
            return parent.Child(name + "," + dn, schemaClassName, null);
        }

        /// <summary>The direct children of the entry, with their values loaded.</summary>
        public IEnumerator GetEnumerator()
        {
            LdapConnection connection = parent.Open(out string dn);
            try
            {
                return Ldap.Search(connection, dn, LdapConnection.SCOPE_ONE, "(objectClass=*)", null)
                    .Select(e => parent.Child(e.DN, null, Ldap.Values(e))).ToList().GetEnumerator();
            }
            finally { Ldap.Close(connection); }
        }
    }

    public class PropertyCollection
    {
        private readonly Dictionary<string, PropertyValueCollection> values = new Dictionary<string, PropertyValueCollection>(StringComparer.OrdinalIgnoreCase);

        internal PropertyCollection(Dictionary<string, List<object>> loaded)
        {
            foreach (var pair in loaded)
                values[pair.Key] = new PropertyValueCollection(pair.Key, pair.Value);
        }

        internal IEnumerable<PropertyValueCollection> Values => values.Values;

        public PropertyValueCollection this[string propertyName]
        {
            get
            {
                if (!values.TryGetValue(propertyName, out PropertyValueCollection collection))
                    values[propertyName] = collection = new PropertyValueCollection(propertyName, new List<object>());
                return collection;
            }
        }

        public bool Contains(string propertyName) => values.TryGetValue(propertyName, out PropertyValueCollection c) && c.Count > 0;
    }

    public class PropertyValueCollection : IEnumerable
    {
        internal readonly string Name;
        internal readonly List<object> Values;
        internal bool Changed;

        internal PropertyValueCollection(string name, List<object> values) { Name = name; Values = values; }

        public object Value
        {
            get => Values.Count == 0 ? null : Values.Count == 1 ? Values[0] : Values.ToArray();
            set
            {
                Values.Clear();
                if (value is object[] many) Values.AddRange(many);
                else if (value != null) Values.Add(value);
                Changed = true;
            }
        }

        public object this[int index] => Values[index];
        public int Count => Values.Count;

        public int Add(object value)
        {
            Values.Add(value);
            Changed = true;
            return Values.Count - 1;
        }

        public bool Contains(object value) => Values.Contains(value);

        public IEnumerator GetEnumerator() => Values.GetEnumerator();
    }
}
