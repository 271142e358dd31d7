// Stand-in for System.DirectoryServices (the framework's ADSI wrapper, absent in working form on
// Mono): the LDAP transport under DirectoryEntry and DirectorySearcher, over Novell.Directory.Ldap.
// A path "LDAP://[server[:port]/]DN" without a server takes it from USERDNSDOMAIN, and one without
// a DN means the server's default naming context, as on a Windows member machine. Binds are simple
// binds with the credentials given or, where none are given, those of LIAM_AD_USER/LIAM_AD_PASSWORD.
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Novell.Directory.Ldap;

namespace System.DirectoryServices
{
    internal static class Ldap
    {
        /// <summary>Splits an ADsPath into server and DN; a part before '/' or without '=' is the server.</summary>
        internal static void ParsePath(string path, out string server, out string dn)
        {
            string rest = path ?? string.Empty;
            if (rest.StartsWith("LDAP://", StringComparison.OrdinalIgnoreCase))
                rest = rest.Substring(7);
            int slash = rest.IndexOf('/');
            if (slash >= 0) { server = rest.Substring(0, slash); dn = rest.Substring(slash + 1); }
            else if (rest.Contains("=")) { server = string.Empty; dn = rest; }
            else { server = rest; dn = string.Empty; }
            // Active Directory reads "CN =x" like "CN=x"; Samba refuses the space.
            dn = Regex.Replace(dn, @"(^|,)\s*([^=,]+?)\s*=", "$1$2=");
        }

        internal static LdapConnection Open(string server, string user, string password)
        {
            if (string.IsNullOrEmpty(server))
                server = Environment.GetEnvironmentVariable("USERDNSDOMAIN");
            if (string.IsNullOrEmpty(server))
                throw new InvalidOperationException("No directory server: the path names none and USERDNSDOMAIN is not set.");
            if (string.IsNullOrEmpty(user))
            {
                user = Environment.GetEnvironmentVariable("LIAM_AD_USER");
                password = Environment.GetEnvironmentVariable("LIAM_AD_PASSWORD");
            }
            string host = server;
            int port = LdapConnection.DEFAULT_PORT;
            int colon = server.LastIndexOf(':');
            if (colon > 0 && int.TryParse(server.Substring(colon + 1), out int p)) { host = server.Substring(0, colon); port = p; }

            Exception last = null;
            foreach (IPAddress address in Dns.GetHostAddresses(host))
            {
                var connection = new LdapConnection();
                try
                {
                    connection.Connect(address.ToString(), port);
                    connection.Bind(LdapConnection.Ldap_V3, user ?? string.Empty, password ?? string.Empty);
                    return connection;
                }
                catch (LdapException e) when (e.ResultCode != LdapException.CONNECT_ERROR)
                {
                    Close(connection);
                    throw;
                }
                catch (Exception e) { last = e; }
            }
            throw last ?? new InvalidOperationException("Directory server not found: " + server);
        }

        /// <summary>Novell's Disconnect can throw a NullReferenceException when its reader thread shuts
        /// the connection down at the same moment; the connection is closed either way.</summary>
        internal static void Close(LdapConnection connection)
        {
            try { connection.Disconnect(); }
            catch (NullReferenceException) { }
        }

        /// <summary>An empty DN stands for the server's default naming context.</summary>
        internal static string Resolve(LdapConnection connection, string dn)
        {
            if (!string.IsNullOrEmpty(dn)) return dn;
            return connection.Read(string.Empty, new[] { "defaultNamingContext" }).getAttribute("defaultNamingContext").StringValue;
        }

        /// <summary>Runs a search and passes over the referrals a search from the domain root ends with.</summary>
        internal static List<LdapEntry> Search(LdapConnection connection, string baseDn, int scope, string filter, string[] attributes)
        {
            var constraints = new LdapSearchConstraints { MaxResults = 0, ReferralFollowing = false };
            LdapSearchResults results = connection.Search(baseDn, scope, filter, attributes, false, constraints);
            var entries = new List<LdapEntry>();
            while (results.hasMore())
            {
                try { entries.Add(results.next()); }
                catch (LdapReferralException) { }
            }
            return entries;
        }

        /// <summary>The values of an entry: SIDs and GUIDs as byte arrays, every other value as a string.</summary>
        internal static Dictionary<string, List<object>> Values(LdapEntry entry)
        {
            var values = new Dictionary<string, List<object>>(StringComparer.OrdinalIgnoreCase);
            foreach (LdapAttribute attribute in entry.getAttributeSet())
            {
                string name = attribute.Name;
                bool binary = name.EndsWith("sid", StringComparison.OrdinalIgnoreCase) || name.EndsWith("guid", StringComparison.OrdinalIgnoreCase);
                values[name] = binary
                    ? attribute.ByteValueArray.Select(v => (object)ToBytes(v)).ToList()
                    : attribute.StringValueArray.Cast<object>().ToList();
            }
            return values;
        }

        /// <summary>The attribute to write; enums go as their integer text.</summary>
        internal static LdapAttribute Attribute(string name, IEnumerable<object> values)
        {
            var attribute = new LdapAttribute(name);
            foreach (object value in values)
            {
                if (value is Enum)
                    attribute.addValue(Convert.ToInt64(value).ToString(Globalization.CultureInfo.InvariantCulture));
                else
                    attribute.addValue(Convert.ToString(value, Globalization.CultureInfo.InvariantCulture));
            }
            return attribute;
        }

        private static byte[] ToBytes(sbyte[] value)
        {
            var bytes = new byte[value.Length];
            Buffer.BlockCopy(value, 0, bytes, 0, value.Length);
            return bytes;
        }
    }
}
