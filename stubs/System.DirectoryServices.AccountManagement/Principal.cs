// Stand-in for the principals of System.DirectoryServices.AccountManagement (Mono has none):
// users and groups found by identity or by example, read and saved through the underlying
// DirectoryEntry of the System.DirectoryServices stand-in.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Text;

namespace System.DirectoryServices.AccountManagement
{
    public enum IdentityType
    {
        Name = 1,
        Sid = 4
    }

    public enum GroupScope
    {
        Local = 0,
        Global = 1,
        Universal = 2
    }

    public abstract class Principal : IDisposable
    {
        internal DirectoryEntry Entry;
        private string name;

        internal PrincipalContext Context;
        public string SamAccountName => Value("sAMAccountName");
        /// <summary>
        /// Once the principal has an entry, a set Name is never read back or saved, unlike the
        /// framework, where Save writes the new name.
        /// </summary>
        public string Name { get => Entry == null ? name : Value("name"); set => name = value; }
        public string DistinguishedName => Value("distinguishedName");
        public SecurityIdentifier Sid => Entry?.Properties["objectSid"].Value is byte[] sid ? new SecurityIdentifier(sid, 0) : null;

        public object GetUnderlyingObject() => Entry;
        /// <summary>
        /// Commits the entry's changes only, so a principal built with new GroupPrincipal(context)
        /// has no entry and throws a NullReferenceException here, whereas the framework's Save
        /// creates the new group in the store.
        /// </summary>
        public void Save() => Entry.CommitChanges();
        public void Dispose() { }

        internal string Value(string attribute) => Entry?.Properties[attribute].Value?.ToString();

        /// <summary>The first entry of the class that the identity names; a bare value may be any of them.</summary>
        internal static DirectoryEntry FindEntry(PrincipalContext context, string classFilter, IdentityType? type, string value)
        {
            string filter;
            if (type == IdentityType.Sid) filter = "(objectSid=" + SidFilter(value) + ")";
            else if (type == IdentityType.Name) filter = "(name=" + Escape(value, false) + ")";
            else
            {
                string bare = Escape(value.Substring(value.IndexOf('\\') + 1), false);
                filter = "(|(sAMAccountName=" + bare + ")(name=" + bare + ")(userPrincipalName=" + bare + ")"
                    + (value.Contains("=") ? "(distinguishedName=" + Escape(value, false) + ")" : string.Empty)
                    + (value.StartsWith("S-1-", StringComparison.OrdinalIgnoreCase) ? "(objectSid=" + SidFilter(value) + ")" : string.Empty) + ")";
            }
            // Returns the first match when several entries fit, whereas the framework throws
            // MultipleMatchesException.
            return context.Find("(&" + classFilter + filter + ")").FirstOrDefault();
        }

        internal static string Escape(string value, bool keepWildcards)
        {
            var escaped = new StringBuilder();
            foreach (char c in value)
            {
                if (c == '\\' || c == '(' || c == ')' || c == '\0' || (c == '*' && !keepWildcards))
                    escaped.AppendFormat("\\{0:x2}", (int)c);
                else
                    escaped.Append(c);
            }
            return escaped.ToString();
        }

        private static string SidFilter(string sid)
        {
            var identifier = new SecurityIdentifier(sid);
            var bytes = new byte[identifier.BinaryLength];
            identifier.GetBinaryForm(bytes, 0);
            return string.Concat(bytes.Select(b => "\\" + b.ToString("x2")));
        }
    }

    public class GroupPrincipal : Principal
    {
        internal const string ClassFilter = "(objectClass=group)";

        public GroupPrincipal(PrincipalContext context) { Context = context; }

        /// <summary>From the scope bits of groupType: 2 global, 4 domain local, 8 universal.</summary>
        public GroupScope? GroupScope
        {
            get
            {
                if (!int.TryParse(Value("groupType"), out int groupType)) return null;
                if ((groupType & 0x2) != 0) return AccountManagement.GroupScope.Global;
                if ((groupType & 0x8) != 0) return AccountManagement.GroupScope.Universal;
                return AccountManagement.GroupScope.Local;
            }
        }

        public PrincipalCollection Members => new PrincipalCollection(Entry);

        public static GroupPrincipal FindByIdentity(PrincipalContext context, string identityValue) => Found(context, null, identityValue);
        public static GroupPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue) => Found(context, identityType, identityValue);

        private static GroupPrincipal Found(PrincipalContext context, IdentityType? type, string value)
        {
            DirectoryEntry entry = FindEntry(context, ClassFilter, type, value);
            return entry == null ? null : new GroupPrincipal(context) { Entry = entry };
        }
    }

    public class UserPrincipal : Principal
    {
        public string UserPrincipalName => Value("userPrincipalName");

        public static UserPrincipal FindByIdentity(PrincipalContext context, string identityValue) => Found(context, null, identityValue);
        public static UserPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue) => Found(context, identityType, identityValue);

        private static UserPrincipal Found(PrincipalContext context, IdentityType? type, string value)
        {
            DirectoryEntry entry = FindEntry(context, "(&(objectClass=user)(objectCategory=person))", type, value);
            return entry == null ? null : new UserPrincipal { Context = context, Entry = entry };
        }
    }

    /// <summary>The members of a group, as the member values of its entry; saved with the group.</summary>
    public class PrincipalCollection
    {
        private readonly DirectoryEntry group;

        internal PrincipalCollection(DirectoryEntry group) { this.group = group; }

        public bool Contains(Principal principal) =>
            group.Properties["member"].Cast<object>().Any(m => string.Equals(m.ToString(), principal.DistinguishedName, StringComparison.OrdinalIgnoreCase));

        public void Add(Principal principal) => group.Properties["member"].Add(principal.DistinguishedName);
    }

    /// <summary>Finds the groups whose name matches the example's name, wildcards included.</summary>
    public class PrincipalSearcher : IDisposable
    {
        private readonly Principal queryFilter;

        public PrincipalSearcher(Principal queryFilter) { this.queryFilter = queryFilter; }

        public PrincipalSearchResult<Principal> FindAll()
        {
            // Always searches groups by the example's Name alone, whatever the example's type or
            // other set properties, unlike the framework searcher, which matches every set
            // property on the example's own type.
            string filter = "(&" + GroupPrincipal.ClassFilter + "(name=" + Principal.Escape(queryFilter.Name ?? "*", true) + "))";
            return new PrincipalSearchResult<Principal>(queryFilter.Context.Find(filter)
                .Select(e => (Principal)new GroupPrincipal(queryFilter.Context) { Entry = e }).ToList());
        }

        public void Dispose() { }
    }

    public class PrincipalSearchResult<T> : IEnumerable<T>, IDisposable
    {
        private readonly List<T> items;

        internal PrincipalSearchResult(List<T> items) { this.items = items; }

        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
        public void Dispose() { }
    }
}
