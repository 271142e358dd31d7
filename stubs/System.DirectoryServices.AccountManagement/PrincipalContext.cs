// Stand-in for System.DirectoryServices.AccountManagement.PrincipalContext (Mono has no
// AccountManagement): a domain context names a server (none: USERDNSDOMAIN), a container (none:
// the default naming context) and the credentials (none: LIAM_AD_USER/LIAM_AD_PASSWORD), and
// reaches the directory through the System.DirectoryServices stand-in.
using System.Collections.Generic;
using System.Linq;
using Novell.Directory.Ldap;

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType
    {
        Domain = 1
    }

    public class PrincipalContext : IDisposable
    {
        private readonly string name, container, password;

        public PrincipalContext(ContextType contextType) : this(contextType, null, null, null, null) { }
        public PrincipalContext(ContextType contextType, string name, string userName, string password) : this(contextType, name, null, userName, password) { }
        public PrincipalContext(ContextType contextType, string name, string container, string userName, string password)
        {
            this.name = name;
            this.container = container;
            UserName = userName;
            this.password = password;
        }

        public string UserName { get; }
        public string ConnectedServer => string.IsNullOrEmpty(name) ? Environment.GetEnvironmentVariable("USERDNSDOMAIN") : name;

        /// <summary>True when a bind with these credentials succeeds; false when the server refuses them.</summary>
        public bool ValidateCredentials(string userName, string password)
        {
            try
            {
                return new DirectoryEntry("LDAP://" + name + "/", userName, password).NativeGuid != null;
            }
            catch (LdapException e) when (e.ResultCode == LdapException.INVALID_CREDENTIALS)
            {
                return false;
            }
        }

        internal IEnumerable<DirectoryEntry> Find(string filter)
        {
            using (var root = new DirectoryEntry("LDAP://" + name + "/" + container, UserName, password))
            using (var searcher = new DirectorySearcher(root) { Filter = filter })
            {
                searcher.PropertiesToLoad.Add("distinguishedName");
                return searcher.FindAll().Cast<SearchResult>().Select(r => r.GetDirectoryEntry()).ToList();
            }
        }

        public void Dispose() { }
    }
}
