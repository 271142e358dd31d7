// Stand-in for an Exchange server's remote PowerShell endpoint (Mono has no PowerShell, and there is
// no Exchange here). A runspace opened on it is a session with the Active Directory of the server
// that USERDNSDOMAIN names (host[:port]), bound over Novell.Directory.Ldap with the runspace's
// credential. It runs only the cmdlets the Exchange plug-in calls, with the parameters it passes:
//   New-Mailbox -Name -Alias -Shared -OrganizationalUnit [-DisplayName] [-PrimarySmtpAddress]
//   New-DistributionGroup -Name -Alias -OrganizationalUnit [-DisplayName] [-PrimarySmtpAddress]
//   Get-Mailbox [-Identity] [-RecipientTypeDetails] [-Filter "Property -eq|-like 'value'"]
//   Get-DistributionGroup [-Identity] [-Filter "Property -eq|-like 'value'"]
//   Add-/Remove-MailboxPermission -Identity -User -AccessRights [-InheritanceType]; Get-MailboxPermission -Identity [-AccessRights]
//   Add-/Remove-ADPermission -Identity -User -ExtendedRights [-AccessRights]; Get-ADPermission -Identity
//   Set-DistributionGroup -Identity -ManagedBy; Add-/Remove-DistributionGroupMember -Identity -Member
//   Get-DistributionGroupMember -Identity [-ResultSize]; Get-User -Identity
//   (-ErrorAction and -Confirm are taken and not needed here.)
// New shared mailboxes are disabled users, new distribution groups universal distribution groups,
// made in the organizational unit given (one that is no DN: the domain's Users container) with
// mailNickname (the alias; prepare-schema.sh adds it to Samba's schema), mail and proxyAddresses.
// Group members and managedBy are kept in the directory. The rest of the Exchange model (which
// objects are recipients, mailbox FullAccess and Send-As entries) is kept in a state file, named by
// LIAM_EXCHANGE_STATE (default: liam-exchange-state.txt in the temp folder), so that it lasts across
// the runspaces and processes that open it; a state written for another domain (SID) is dropped.
// Identities resolve by name, display name, GUID, SMTP address and DOMAIN\sam; one that resolves to
// nothing or to several objects ends the command with an error, which the caller reads from
// Streams.Error and HadErrors.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management.Automation.Runspaces;
using System.Net;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Novell.Directory.Ldap;

namespace System.Management.Automation
{
    internal sealed class ExchangeEndpoint : IDisposable
    {
        private const string SharedMailbox = "SharedMailbox";
        private const string DistributionGroup = "MailUniversalDistributionGroup";
        private static readonly string[] Common = { "ErrorAction", "Confirm" };
        private static readonly Dictionary<string, string[]> Cmdlets = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            ["New-Mailbox"] = new[] { "Name", "Alias", "Shared", "OrganizationalUnit", "DisplayName", "PrimarySmtpAddress" },
            ["New-DistributionGroup"] = new[] { "Name", "Alias", "OrganizationalUnit", "DisplayName", "PrimarySmtpAddress" },
            ["Get-Mailbox"] = new[] { "Identity", "RecipientTypeDetails", "Filter" },
            ["Get-DistributionGroup"] = new[] { "Identity", "Filter" },
            ["Add-MailboxPermission"] = new[] { "Identity", "User", "AccessRights", "InheritanceType" },
            ["Remove-MailboxPermission"] = new[] { "Identity", "User", "AccessRights", "InheritanceType" },
            ["Get-MailboxPermission"] = new[] { "Identity", "AccessRights" },
            ["Add-ADPermission"] = new[] { "Identity", "User", "ExtendedRights", "AccessRights" },
            ["Remove-ADPermission"] = new[] { "Identity", "User", "ExtendedRights", "AccessRights" },
            ["Get-ADPermission"] = new[] { "Identity" },
            ["Set-DistributionGroup"] = new[] { "Identity", "ManagedBy" },
            ["Add-DistributionGroupMember"] = new[] { "Identity", "Member" },
            ["Remove-DistributionGroupMember"] = new[] { "Identity", "Member" },
            ["Get-DistributionGroupMember"] = new[] { "Identity", "ResultSize" },
            ["Get-User"] = new[] { "Identity" },
        };
        private static readonly string[] Attributes =
            { "cn", "displayName", "sAMAccountName", "objectSid", "objectGUID", "userPrincipalName", "mail", "objectClass", "groupType", "member" };
        private static readonly object Gate = new object();

        private readonly LdapConnection ldap;
        private readonly string baseDn, netbios, dnsDomain, domainSid;
        private List<Recipient> recipients;
        private List<Permission> permissions;
        private bool dirty;

        private sealed class Recipient
        {
            public Guid Guid;
            public string Type, Name, Alias, DisplayName, Smtp, Sam;
        }

        private sealed class Permission
        {
            public Guid Mailbox;
            public string Sid, Right;
            public bool Extended;
        }

        private ExchangeEndpoint(LdapConnection ldap)
        {
            this.ldap = ldap;
            LdapEntry root = ldap.Read(string.Empty, new[] { "defaultNamingContext", "configurationNamingContext" });
            baseDn = root.getAttribute("defaultNamingContext").StringValue;
            domainSid = new SecurityIdentifier(Bytes(ldap.Read(baseDn, new[] { "objectSid" }), "objectSid"), 0).Value;
            netbios = Search("CN=Partitions," + root.getAttribute("configurationNamingContext").StringValue,
                "(&(objectClass=crossRef)(nCName=" + Escape(baseDn) + "))", "nETBIOSName")[0].getAttribute("nETBIOSName").StringValue;
            dnsDomain = string.Join(".", baseDn.Split(',').Select(part => part.Substring(part.IndexOf('=') + 1)));
        }

        /// <summary>Binds to the directory server of USERDNSDOMAIN with the connection's credential.</summary>
        internal static ExchangeEndpoint Connect(WSManConnectionInfo info)
        {
            string server = Environment.GetEnvironmentVariable("USERDNSDOMAIN");
            if (string.IsNullOrEmpty(server))
                throw new InvalidOperationException("Connecting to " + info.ConnectionUri + " failed: USERDNSDOMAIN names no directory server.");
            string host = server;
            int port = LdapConnection.DEFAULT_PORT;
            int colon = server.LastIndexOf(':');
            if (colon > 0 && int.TryParse(server.Substring(colon + 1), out int p)) { host = server.Substring(0, colon); port = p; }

            NetworkCredential credential = info.Credential.GetNetworkCredential();
            Exception last = null;
            foreach (IPAddress address in Dns.GetHostAddresses(host))
            {
                var connection = new LdapConnection();
                try { connection.Connect(address.ToString(), port); }
                catch (Exception e) { last = e; continue; }
                try
                {
                    connection.Bind(LdapConnection.Ldap_V3, credential.UserName, credential.Password);
                    return new ExchangeEndpoint(connection);
                }
                catch
                {
                    Close(connection);
                    throw;
                }
            }
            throw new InvalidOperationException("Connecting to " + info.ConnectionUri + " failed: no directory server answers at " + server + ".", last);
        }

        public void Dispose() => Close(ldap);

        /// <summary>Novell's Disconnect can throw a NullReferenceException when its reader thread shuts
        /// the connection down at the same moment; the connection is closed either way.</summary>
        private static void Close(LdapConnection connection)
        {
            try { connection.Disconnect(); }
            catch (NullReferenceException) { }
        }

        /// <summary>Runs one cmdlet against the state file, which is held locked meanwhile.</summary>
        internal void Run(string command, List<KeyValuePair<string, object>> parameters, ICollection<PSObject> output)
        {
            if (command == null || !Cmdlets.TryGetValue(command, out string[] accepted))
                throw Fail("The term '" + command + "' is not recognized as the name of a cmdlet.");
            var args = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var parameter in parameters)
            {
                // Only full parameter names are taken here, where PowerShell also binds an
                // unambiguous prefix such as -Ident, and positional arguments; each value is
                // reduced to its ToString text rather than bound to the parameter's type.
                if (!accepted.Concat(Common).Contains(parameter.Key, StringComparer.OrdinalIgnoreCase))
                    throw Fail("A parameter cannot be found that matches parameter name '" + parameter.Key + "'.");
                args[parameter.Key] = parameter.Value?.ToString();
            }

            lock (Gate)
                using (FileStream file = OpenState())
                {
                    Load(file);
                    foreach (PSObject result in Execute(command.ToLowerInvariant(), args))
                        output.Add(result);
                    if (dirty) Save(file);
                }
        }

        private IEnumerable<PSObject> Execute(string command, Dictionary<string, string> args)
        {
            switch (command)
            {
                case "new-mailbox": return new[] { NewRecipient(args, SharedMailbox) };
                case "new-distributiongroup": return new[] { NewRecipient(args, DistributionGroup) };
                // Without an Identity every matching recipient of the state file is returned,
                // where Exchange's Get-Mailbox and Get-DistributionGroup stop at 1000 unless
                // ResultSize is raised.
                case "get-mailbox": return GetRecipients(args, SharedMailbox);
                case "get-distributiongroup": return GetRecipients(args, DistributionGroup);
                case "add-mailboxpermission": return Grant(args, false);
                case "add-adpermission": return Grant(args, true);
                case "remove-mailboxpermission": return Revoke(args, false);
                case "remove-adpermission": return Revoke(args, true);
                case "get-mailboxpermission": return GetPermissions(args, false);
                case "get-adpermission": return GetPermissions(args, true);
                case "set-distributiongroup": return SetManagedBy(args);
                case "add-distributiongroupmember": return ChangeMember(args, true);
                case "remove-distributiongroupmember": return ChangeMember(args, false);
                // ResultSize is taken but not read: every member is returned, where Exchange stops
                // at 1000 unless ResultSize is Unlimited or larger.
                case "get-distributiongroupmember":
                    string[] members = RecipientEntry(FindRecipient(Required(args, "Identity"), DistributionGroup)).getAttribute("member")?.StringValueArray ?? new string[0];
                    return members.Select(dn => DirectoryObject(ldap.Read(dn, Attributes))).ToList();
                default: return new[] { DirectoryObject(FindPrincipal(Required(args, "Identity"), true)) };
            }
        }

        private PSObject NewRecipient(Dictionary<string, string> args, string type)
        {
            string name = Required(args, "Name"), alias = Required(args, "Alias");
            var recipient = new Recipient
            {
                Type = type,
                Name = name,
                Alias = alias,
                DisplayName = Optional(args, "DisplayName") ?? name,
                Smtp = Optional(args, "PrimarySmtpAddress") ?? alias + "@" + dnsDomain,
                Sam = alias.Length > 20 ? alias.Substring(0, 20) : alias
            };
            if (recipients.Any(r => Same(r.Name, name)))
                throw Fail("The name \"" + name + "\" is already being used. Please try another name.");
            if (recipients.Any(r => Same(r.Alias, alias)))
                throw Fail("The alias \"" + alias + "\" is already being used. Please try another alias.");
            if (recipients.Any(r => Same(r.Smtp, recipient.Smtp)))
                throw Fail("The proxy address \"SMTP:" + recipient.Smtp + "\" is already being used.");

            string ou = Optional(args, "OrganizationalUnit");
            // Exchange also resolves an organizational unit given by name or canonical name; here
            // any value without '=' falls back to the Users container.
            string dn = "CN=" + EscapeRdn(name) + "," + (ou != null && ou.Contains("=") ? ou : "CN=Users," + baseDn);
            var attributes = new LdapAttributeSet();
            attributes.Add(new LdapAttribute("objectClass", type == SharedMailbox ? "user" : "group"));
            attributes.Add(type == SharedMailbox ? new LdapAttribute("userAccountControl", "514") : new LdapAttribute("groupType", "8"));
            attributes.Add(new LdapAttribute("sAMAccountName", recipient.Sam));
            attributes.Add(new LdapAttribute("displayName", recipient.DisplayName));
            attributes.Add(new LdapAttribute("mailNickname", alias));
            attributes.Add(new LdapAttribute("mail", recipient.Smtp));
            attributes.Add(new LdapAttribute("proxyAddresses", "SMTP:" + recipient.Smtp));
            try { ldap.Add(new LdapEntry(dn, attributes)); }
            catch (LdapException e) when (e.ResultCode == LdapException.ENTRY_ALREADY_EXISTS)
            {
                throw Fail("The name \"" + name + "\" or the alias \"" + alias + "\" is already being used in the directory.");
            }
            recipient.Guid = new Guid(Bytes(ldap.Read(dn, new[] { "objectGUID" }), "objectGUID"));
            recipients.Add(recipient);
            dirty = true;
            return Output(recipient);
        }

        private IEnumerable<PSObject> GetRecipients(Dictionary<string, string> args, string type)
        {
            string identity = Optional(args, "Identity"), details = Optional(args, "RecipientTypeDetails");
            IEnumerable<PSObject> found = (identity != null ? new[] { FindRecipient(identity, type) } : recipients.Where(r => r.Type == type))
                .Where(r => details == null || Same(r.Type, details))
                .Select(Output).ToList();
            string filter = Optional(args, "Filter");
            if (filter == null) return found;

            // The OPATH filter form the callers use: one comparison of a property with a quoted value.
            Match m = Regex.Match(filter, @"^\s*\(?\s*(\w+)\s+-(eq|like)\s+'([^']*)'\s*\)?\s*$", RegexOptions.IgnoreCase);
            if (!m.Success)
                throw Fail("Cannot bind parameter 'Filter': this endpoint reads \"Property -eq|-like 'value'\", not \"" + filter + "\".");
            string pattern = "^" + (Same(m.Groups[2].Value, "like") ? Regex.Escape(m.Groups[3].Value).Replace(@"\*", ".*") : Regex.Escape(m.Groups[3].Value)) + "$";
            return found.Where(o => Regex.IsMatch(o.Properties[m.Groups[1].Value]?.Value?.ToString() ?? string.Empty, pattern, RegexOptions.IgnoreCase)).ToList();
        }

        /// <summary>
        /// Granting a right already held adds nothing and still returns the entry; InheritanceType
        /// is taken but never read, where Exchange records it on the new entry.
        /// </summary>
        private IEnumerable<PSObject> Grant(Dictionary<string, string> args, bool extended)
        {
            Recipient mailbox = FindRecipient(Required(args, "Identity"), SharedMailbox);
            var permission = new Permission
            {
                Mailbox = mailbox.Guid,
                Sid = Sid(FindPrincipal(Required(args, "User"), false)),
                Right = Required(args, extended ? "ExtendedRights" : "AccessRights"),
                Extended = extended
            };
            if (!permissions.Any(p => Matches(p, permission)))
            {
                permissions.Add(permission);
                dirty = true;
            }
            return new[] { Output(mailbox, permission) };
        }

        private IEnumerable<PSObject> Revoke(Dictionary<string, string> args, bool extended)
        {
            Recipient mailbox = FindRecipient(Required(args, "Identity"), SharedMailbox);
            string user = Required(args, "User");
            var wanted = new Permission { Mailbox = mailbox.Guid, Sid = Sid(FindPrincipal(user, false)), Right = Required(args, extended ? "ExtendedRights" : "AccessRights"), Extended = extended };
            List<Permission> removed = permissions.Where(p => Matches(p, wanted)).ToList();
            if (removed.Count == 0)
                throw Fail("Can't remove the access control entry on the object \"" + mailbox.Name + "\" for account \"" + user + "\" because the ACE doesn't exist on the object.");
            permissions.RemoveAll(removed.Contains);
            dirty = true;
            return removed.Select(p => Output(mailbox, p)).ToList();
        }

        /// <summary>
        /// Only entries granted through this endpoint are listed; Exchange's Get-MailboxPermission
        /// also lists inherited and default entries such as NT AUTHORITY\SELF, and Get-ADPermission
        /// lists the object's whole access control list.
        /// </summary>
        private IEnumerable<PSObject> GetPermissions(Dictionary<string, string> args, bool extended)
        {
            Recipient mailbox = FindRecipient(Required(args, "Identity"), SharedMailbox);
            string right = Optional(args, "AccessRights");
            return permissions.Where(p => p.Mailbox == mailbox.Guid && p.Extended == extended && (right == null || Same(p.Right, right)))
                .Select(p => Output(mailbox, p)).ToList();
        }

        private IEnumerable<PSObject> SetManagedBy(Dictionary<string, string> args)
        {
            LdapEntry group = RecipientEntry(FindRecipient(Required(args, "Identity"), DistributionGroup));
            // ManagedBy is read as one identity and replaces the attribute, where Exchange takes a
            // list of owners; an empty ManagedBy changes nothing.
            string manager = Optional(args, "ManagedBy");
            if (manager != null)
                ldap.Modify(group.DN, new LdapModification(LdapModification.REPLACE, new LdapAttribute("managedBy", FindPrincipal(manager, false).DN)));
            return new PSObject[0];
        }

        private IEnumerable<PSObject> ChangeMember(Dictionary<string, string> args, bool add)
        {
            Recipient list = FindRecipient(Required(args, "Identity"), DistributionGroup);
            LdapEntry group = RecipientEntry(list);
            string member = Required(args, "Member");
            string dn = FindPrincipal(member, false).DN;
            bool present = (group.getAttribute("member")?.StringValueArray ?? new string[0]).Contains(dn, StringComparer.OrdinalIgnoreCase);
            if (present == add)
                throw Fail("The recipient \"" + member + "\" " + (add ? "is already" : "isn't") + " a member of the group \"" + list.Name + "\".");
            ldap.Modify(group.DN, new LdapModification(add ? LdapModification.ADD : LdapModification.DELETE, new LdapAttribute("member", dn)));
            return new PSObject[0];
        }

        /// <summary>
        /// Unlike Exchange, which also takes an alias or a distinguished name as the identity, only
        /// the forms compared below match, and only recipients of the state file are searched.
        /// </summary>
        private Recipient FindRecipient(string identity, string type)
        {
            bool isGuid = Guid.TryParse(identity, out Guid guid);
            List<Recipient> found = recipients.Where(r => r.Type == type &&
                (isGuid ? r.Guid == guid : Same(r.Name, identity) || Same(r.DisplayName, identity) || Same(r.Smtp, identity) || Same(netbios + "\\" + r.Sam, identity))).ToList();
            if (found.Count != 1)
                throw Fail("The operation couldn't be performed because object '" + identity + "' " + (found.Count == 0 ? "couldn't be found." : "matches multiple entries."));
            return found[0];
        }

        /// <summary>The directory object of a recipient, found by its GUID.</summary>
        private LdapEntry RecipientEntry(Recipient recipient) =>
            Search(baseDn, "(objectGUID=" + Escape(recipient.Guid.ToByteArray()) + ")", Attributes).FirstOrDefault()
            ?? throw Fail("The directory object of '" + recipient.Name + "' couldn't be found.");

        /// <summary>A user (or, unless usersOnly, a group) by GUID, DOMAIN\sam, sam, UPN, SMTP address, name or display name.</summary>
        private LdapEntry FindPrincipal(string identity, bool usersOnly)
        {
            string filter;
            int slash = identity.IndexOf('\\');
            if (Guid.TryParse(identity, out Guid guid))
                filter = "(objectGUID=" + Escape(guid.ToByteArray()) + ")";
            else if (slash >= 0)
                filter = Same(identity.Substring(0, slash), netbios) ? "(sAMAccountName=" + Escape(identity.Substring(slash + 1)) + ")" : null;
            else
            {
                string v = Escape(identity);
                filter = "(|(sAMAccountName=" + v + ")(userPrincipalName=" + v + ")(mail=" + v + ")(proxyAddresses=smtp:" + v + ")(cn=" + v + ")(displayName=" + v + "))";
            }
            List<LdapEntry> found = filter == null ? new List<LdapEntry>()
                : Search(baseDn, "(&" + (usersOnly ? "(objectCategory=person)(objectClass=user)" : "(|(objectClass=user)(objectClass=group))") + filter + ")", Attributes);
            if (found.Count != 1)
                throw Fail("The operation couldn't be performed because object '" + identity + "' " + (found.Count == 0 ? "couldn't be found on " + dnsDomain + "." : "matches multiple entries."));
            return found[0];
        }

        private List<LdapEntry> Search(string searchBase, string filter, params string[] attributes)
        {
            var constraints = new LdapSearchConstraints { MaxResults = 0, ReferralFollowing = false };
            LdapSearchResults results = ldap.Search(searchBase, LdapConnection.SCOPE_SUB, filter, attributes, false, constraints);
            var entries = new List<LdapEntry>();
            while (results.hasMore())
            {
                // A search from the domain root ends with referrals to the other partitions: passed over.
                try { entries.Add(results.next()); }
                catch (LdapReferralException) { }
            }
            return entries;
        }

        /// <summary>
        /// Only these seven properties are set; Exchange's recipient objects carry many more, and
        /// any other name reads as null through the bag's indexer.
        /// </summary>
        private PSObject Output(Recipient r) => Bag(
            "Name", r.Name, "Alias", r.Alias, "DisplayName", r.DisplayName, "PrimarySmtpAddress", r.Smtp,
            "Guid", r.Guid, "SamAccountName", r.Sam, "RecipientTypeDetails", r.Type);

        /// <summary>
        /// IsInherited and Deny are fixed at false because only allow entries are stored; Exchange
        /// can also add deny entries with -Deny.
        /// </summary>
        private PSObject Output(Recipient mailbox, Permission p) => p.Extended
            ? Bag("Identity", mailbox.Name, "User", Account(p.Sid), "ExtendedRights", new[] { p.Right }, "AccessRights", new[] { "ExtendedRight" }, "IsInherited", false, "Deny", false)
            : Bag("Identity", mailbox.Name, "User", Account(p.Sid), "AccessRights", new[] { p.Right }, "IsInherited", false, "Deny", false);

        /// <summary>A user or group as Get-User and Get-DistributionGroupMember show it.</summary>
        private PSObject DirectoryObject(LdapEntry e)
        {
            var guid = new Guid(Bytes(e, "objectGUID"));
            string mail = e.getAttribute("mail")?.StringValue, groupType = e.getAttribute("groupType")?.StringValue;
            string details = recipients.FirstOrDefault(r => r.Guid == guid)?.Type;
            if (details == null && groupType == null)
                details = mail != null ? "MailUser" : "User";
            else if (details == null)
            {
                int flags = int.Parse(groupType);
                details = (mail != null ? "Mail" : string.Empty) + ((flags & 8) != 0 ? (flags < 0 ? "UniversalSecurityGroup" : "UniversalDistributionGroup") : "NonUniversalGroup");
            }
            return Bag("Name", e.getAttribute("cn")?.StringValue, "DisplayName", e.getAttribute("displayName")?.StringValue,
                "SamAccountName", e.getAttribute("sAMAccountName")?.StringValue, "Sid", Sid(e), "Guid", guid,
                "DistinguishedName", e.DN, "UserPrincipalName", e.getAttribute("userPrincipalName")?.StringValue,
                "PrimarySmtpAddress", mail, "RecipientTypeDetails", details);
        }

        /// <summary>DOMAIN\sam of a SID, or the SID itself once its object is gone.</summary>
        private string Account(string sid)
        {
            var bytes = new byte[SecurityIdentifier.MaxBinaryLength];
            var identifier = new SecurityIdentifier(sid);
            identifier.GetBinaryForm(bytes, 0);
            LdapEntry e = Search(baseDn, "(objectSid=" + Escape(bytes.Take(identifier.BinaryLength).ToArray()) + ")", "sAMAccountName").FirstOrDefault();
            return e == null ? sid : netbios + "\\" + e.getAttribute("sAMAccountName").StringValue;
        }

        private static PSObject Bag(params object[] namesAndValues)
        {
            var bag = new PSObject();
            for (int i = 0; i < namesAndValues.Length; i += 2)
                bag.Properties.Add(new PSNoteProperty((string)namesAndValues[i], namesAndValues[i + 1]));
            return bag;
        }

        private static bool Matches(Permission a, Permission b) =>
            a.Mailbox == b.Mailbox && a.Extended == b.Extended && a.Sid == b.Sid && Same(a.Right, b.Right);

        private static string Sid(LdapEntry e) => new SecurityIdentifier(Bytes(e, "objectSid"), 0).Value;

        private static byte[] Bytes(LdapEntry e, string attribute) => (byte[])(Array)e.getAttribute(attribute).ByteValue;

        private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        private static string Optional(Dictionary<string, string> args, string name) =>
            args.TryGetValue(name, out string value) && !string.IsNullOrEmpty(value) ? value : null;

        private static string Required(Dictionary<string, string> args, string name) =>
            Optional(args, name) ?? throw Fail("Cannot validate argument on parameter '" + name + "'. The argument is null or empty.");

        /// <summary>
        /// Every failure is a plain InvalidOperationException with Exchange-like message text;
        /// remote Exchange errors carry their own exception types, categories and error ids, so
        /// only the message is comparable.
        /// </summary>
        private static Exception Fail(string message) => new InvalidOperationException(message);

        private static string Escape(string value)
        {
            var sb = new StringBuilder();
            foreach (char c in value)
                sb.Append("\\*()\0".IndexOf(c) >= 0 ? "\\" + ((int)c).ToString("x2") : c.ToString());
            return sb.ToString();
        }

        private static string Escape(byte[] value) => string.Concat(value.Select(b => "\\" + b.ToString("x2")));

        private static string EscapeRdn(string value)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (",+\"\\<>;=".IndexOf(c) >= 0 || (i == 0 && (c == '#' || c == ' ')) || (i == value.Length - 1 && c == ' '))
                    sb.Append('\\');
                sb.Append(c);
            }
            return sb.ToString();
        }

        // The state file: a first line with the domain SID, then one tab-separated line per recipient
        // ("R", GUID, type, name, alias, display name, SMTP address, sam) and per mailbox permission
        // ("P", mailbox GUID, trustee SID, right, whether an extended right), fields URL-escaped.

        private static FileStream OpenState()
        {
            string path = Environment.GetEnvironmentVariable("LIAM_EXCHANGE_STATE");
            if (string.IsNullOrEmpty(path))
                path = Path.Combine(Path.GetTempPath(), "liam-exchange-state.txt");
            for (int attempt = 0; ; attempt++)
            {
                // Another process holds it for one command: wait for it.
                try { return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
                catch (IOException) when (attempt < 100 && File.Exists(path)) { Thread.Sleep(100); }
            }
        }

        private void Load(FileStream file)
        {
            recipients = new List<Recipient>();
            permissions = new List<Permission>();
            dirty = false;
            string[] lines = new StreamReader(file, Encoding.UTF8, false, 4096, true).ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            if (lines.Length == 0 || lines[0] != domainSid)
            {
                dirty = true;
                return;
            }
            foreach (string[] f in lines.Skip(1).Select(line => line.Split('\t').Select(Uri.UnescapeDataString).ToArray()))
            {
                if (f[0] == "R")
                    recipients.Add(new Recipient { Guid = Guid.Parse(f[1]), Type = f[2], Name = f[3], Alias = f[4], DisplayName = f[5], Smtp = f[6], Sam = f[7] });
                else
                    permissions.Add(new Permission { Mailbox = Guid.Parse(f[1]), Sid = f[2], Right = f[3], Extended = bool.Parse(f[4]) });
            }
        }

        private void Save(FileStream file)
        {
            var text = new StringBuilder(domainSid + "\n");
            foreach (Recipient r in recipients)
                text.Append(Line("R", r.Guid.ToString(), r.Type, r.Name, r.Alias, r.DisplayName, r.Smtp, r.Sam));
            foreach (Permission p in permissions)
                text.Append(Line("P", p.Mailbox.ToString(), p.Sid, p.Right, p.Extended.ToString()));
            byte[] bytes = Encoding.UTF8.GetBytes(text.ToString());
            file.SetLength(0);
            file.Position = 0;
            file.Write(bytes, 0, bytes.Length);
        }

        private static string Line(params string[] fields) => string.Join("\t", fields.Select(Uri.EscapeDataString)) + "\n";
    }
}
