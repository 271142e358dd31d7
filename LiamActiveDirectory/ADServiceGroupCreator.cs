/*
 * Creates a matched pair of Active Directory groups for a service: an owner group and a member
 * group. EnsureServiceGroups builds each name from the provider's naming conventions and custom
 * tags, probes the domain until it finds a free name, creates the group under the provider's group
 * path, adds the given SIDs as members and reads back the group's DN and SID. The owner group is
 * handled first because its DN becomes the member group's managedBy value. Each helper opens its
 * own LDAP connection with the credentials captured in the constructor, and no directory data is
 * cached between calls.
 */
using LORDALIX.LIAM;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Security.Principal;
using System.Text;
using System.Threading;

namespace LiamAD
{
    public class ADServiceGroupCreator
    {
        private readonly cLiamProviderAD _provider;
        private readonly string _ldapRoot;
        private readonly string _user;
        private readonly string _password;

        /// <summary>
        /// Captures the connection settings once. A null provider throws at once, so later calls
        /// never need to check it.
        /// </summary>
        public ADServiceGroupCreator(cLiamProviderAD provider)
        {
            _provider = provider ?? throw new ArgumentNullException(nameof(provider));
            // Groups are created in this container, and GetSid and GetDistinguishedName search
            // only here. GroupExists and AddMembersBySid search the whole domain instead.
            _ldapRoot = "LDAP://" + provider.Domain + "/" + provider.GroupPath;
            _user = provider.Credential.Identification;
            // NetworkCredential is used only to read the secret back as a plain string for the
            // DirectoryEntry constructors.
            _password = new NetworkCredential(_user, provider.Credential.Secret).Password;
        }

        /// <summary>
        /// Create AD Owner and Member groups according to Naming Conventions.
        /// gruppenbereich: 3 = DomainLocal, 2 = Global, 1 = Universal
        /// gruppentyp: 0 = Security, 1 = Distribution
        /// ownerSidList & memberSidList: z. B. ["S-1-5-21-...-1234", ...]
        /// </summary>
        public List<Tuple<string, string, string, string>> EnsureServiceGroups(
            string serviceName,
            string description = null,
            eLiamAccessRoleScopes gruppenbereich = eLiamAccessRoleScopes.DomainLocal,
            ADGroupType gruppentyp = ADGroupType.Distribution,
            IEnumerable<string> ownerSidList = null,
            IEnumerable<string> memberSidList = null)
        {
            // Owner entry first, then member. Each tuple holds (role name, SID string,
            // sAMAccountName, distinguished name).
            var results = new List<Tuple<string, string, string, string>>();

             // NamingConvention für Owner & Member via AccessRole
             // erstmal die Konventions-Objekte holen
            var ownerConvention = _provider
                .NamingConventions
                .FirstOrDefault(nc => nc.AccessRole == eLiamAccessRoles.ADOwner);
            var memberConvention = _provider
                .NamingConventions
                .FirstOrDefault(nc => nc.AccessRole == eLiamAccessRoles.ADMember);

            // Both conventions are required, and this check runs before any directory access, so a
            // missing one leaves the directory untouched.
            if (ownerConvention == null || memberConvention == null)
                throw new InvalidOperationException("Namenskonvention für ADMember oder ADOwner fehlt.");

            // A missing tag leaves its variable null. The prefix falls back to an empty string,
            // but the suffixes are passed to Replace as they are.
            _provider.CustomTags.TryGetValue("ADGroupPrefix", out var prefix);
            _provider.CustomTags.TryGetValue("ADOwner", out var ownerSuffix);
            _provider.CustomTags.TryGetValue("ADMember", out var memberSuffix);

            // 1) Owner-Gruppe
            string ownerGroup = null;
            // Tries candidates for i = 0..50. For example, with a template
            // "{{ADGroupPrefix}}{{NAME}}{{_LOOP}}{{GROUPTYPEPOSTFIX}}", prefix "G_", name "Sales"
            // and suffix "_O", i = 0 gives "G_Sales_O" and i = 2 gives "G_Sales_2_O". A template
            // without {{_LOOP}} yields the same name on every pass.
            for (int i = 0; i <= 50; i++)
            {
                var _LOOP = i > 0 ? "_" + i.ToString() : string.Empty;
                ownerGroup = ownerConvention.NamingTemplate
                    .Replace("{{ADGroupPrefix}}", prefix ?? string.Empty)
                    .Replace("{{NAME}}", serviceName)
                    .Replace("{{_LOOP}}", _LOOP)
                    .Replace("{{GROUPTYPEPOSTFIX}}", ownerSuffix);

                // GroupExists matches any object with this sAMAccountName, so a user or computer
                // with that name also pushes the loop to the next suffix.
                if (!GroupExists(ownerGroup))
                {
                    break;
                }
                if (i == 50)
                {
                    throw new InvalidOperationException($"Kein eindeutiger Owner-Name für '{serviceName}' nach 50 Versuchen.");
                }
            }

            // The owner group is always created as a security group, whatever gruppentyp says, and
            // it has no managedBy.
            EnsureGroup(ownerGroup, ownerConvention, description, null, gruppenbereich, ADGroupType.Security);
            // Owner als Mitglieder hinzufügen

            AddMembersBySid( ownerGroup, ownerSidList);
            // Both values are read back from the group-path container. If replication has not
            // caught up, they can be null.
            var ownerDn = GetDistinguishedName(ownerGroup);
            var ownerSid = GetSid(ownerGroup);
            results.Add(Tuple.Create(eLiamAccessRoles.ADOwner.ToString(), ownerSid, ownerGroup, ownerDn));

            // 2) Mitglieder-Gruppe
            string memberGroup = null;
            for (int i = 0; i <= 50; i++)
            {
                var _LOOP = i > 0 ? "_" + i.ToString() : string.Empty;
                memberGroup = memberConvention.NamingTemplate
                    .Replace("{{ADGroupPrefix}}", prefix ?? string.Empty)
                    .Replace("{{NAME}}", serviceName)
                    .Replace("{{_LOOP}}", _LOOP)
                    .Replace("{{GROUPTYPEPOSTFIX}}", memberSuffix);

                if (!GroupExists(memberGroup))
                {
                    break;
                }
                if (i == 50)
                {
                    throw new InvalidOperationException($"Kein eindeutiger Member-Name für '{serviceName}' nach 50 Versuchen.");
                }
            }
            // The member group gets the requested type and is managed by the owner group's DN, so
            // ownerDn must be resolved before this call.
            EnsureGroup(memberGroup, memberConvention, description, ownerDn, gruppenbereich, gruppentyp);
            // Member als Mitglieder hinzufügen
            AddMembersBySid(memberGroup, memberSidList);
            var memberDn = GetDistinguishedName(memberGroup);
            var memberSid = GetSid(memberGroup);
            results.Add(Tuple.Create(eLiamAccessRoles.ADMember.ToString(), memberSid, memberGroup, memberDn));

            return results;
        }

        //--------------------------------------------------------------------------------
        // Membership-Handling
        //--------------------------------------------------------------------------------

        private void AddMembersBySid(string groupName, IEnumerable<string> sidList)
        {
            // A null list is a no-op. An empty list still finds the group and commits with no
            // changes.
            if (sidList == null) return;
            var basePath = "LDAP://" + _provider.Domain;

            using (var root = new DirectoryEntry(basePath, _user, _password, AuthenticationTypes.Secure))
            using (var searcher = new DirectorySearcher(root))
            {
                // If the group cannot be found, the method returns without adding anyone or
                // raising an error.
                searcher.Filter = $"(&(objectCategory=group)(sAMAccountName={EscapeLdapFilterValue(groupName)}))";
                var sr = searcher.FindOne();
                if (sr == null) return;

                var groupEntry = sr.GetDirectoryEntry();

                foreach (var sidString in sidList)
                {
                    if (string.IsNullOrWhiteSpace(sidString))
                        continue;

                    // String-SID in byte[] konvertieren
                    SecurityIdentifier sid;
                    // Malformed SID strings are skipped silently.
                    try { sid = new SecurityIdentifier(sidString); }
                    catch (Exception) { continue; }

                    // byte[] in octet-string filter-format
                    var sidBytes = new byte[sid.BinaryLength];
                    sid.GetBinaryForm(sidBytes, 0);
                    var sb = new StringBuilder();
                    foreach (var b in sidBytes)
                        sb.AppendFormat("\\{0:X2}", b);
                    string filterSid = sb.ToString();

                    // Objekt per objectSid suchen
                    using (var sidSearcher = new DirectorySearcher(root))
                    {
                        sidSearcher.Filter = $"(objectSid={filterSid})";
                        var sidResult = sidSearcher.FindOne();
                        // SIDs that match no directory object are skipped.
                        if (sidResult == null)
                        {
                            // Objekt exists nicht, weiter zum nächsten
                            continue;
                        }

                        var dn = sidResult.Properties["distinguishedName"][0].ToString();
                        // A DN already in the member list is not added again, so repeated calls
                        // with the same SIDs do not fail.
                        if (!groupEntry.Properties["member"].Contains(dn))
                            groupEntry.Properties["member"].Add(dn);
                    }
                }

                // All additions are written in a single commit after the loop.
                groupEntry.CommitChanges();
            }
        }
        /// <summary>
        /// String-SID (S-1-5-...) in LDAP-Filterstring umwandeln
        /// </summary>
        private string SidStringToLdapFilter(string sidString)
        {
            var sid = new SecurityIdentifier(sidString);
            var sidBytes = new byte[sid.BinaryLength];
            sid.GetBinaryForm(sidBytes, 0);
            var sb = new StringBuilder();
            foreach (var b in sidBytes)
                sb.AppendFormat("\\{0:X2}", b);
            return sb.ToString();
        }

        /// <summary>
        /// Maskiert Sonderzeichen eines Werts für die Verwendung in einem LDAP-Filter.
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
        {
            // Null and empty values are returned unchanged.
            if (string.IsNullOrEmpty(value))
                return value;
            var sb = new StringBuilder();
            foreach (var ch in value)
            {
                switch (ch)
                {
                    // Backslash, asterisk, parentheses and NUL become hex escapes. For example,
                    // "a*b" becomes "a\2ab", so the value cannot change the filter's structure.
                    case '\\': sb.Append("\\5c"); break;
                    case '*': sb.Append("\\2a"); break;
                    case '(': sb.Append("\\28"); break;
                    case ')': sb.Append("\\29"); break;
                    case '\0': sb.Append("\\00"); break;
                    default: sb.Append(ch); break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Liest die ObjectSID einer Gruppe aus und gibt sie als String (S-1-5-21-…) zurück.
        /// </summary>
        private string GetSid(string name)
        {
            // Searches only the group-path container. A group elsewhere in the domain yields null.
            using (var root = new System.DirectoryServices.DirectoryEntry(_ldapRoot, _user, _password, AuthenticationTypes.Secure))
            using (var searcher = new System.DirectoryServices.DirectorySearcher(root))
            {
                searcher.Filter = $"(&(objectCategory=group)(sAMAccountName={EscapeLdapFilterValue(name)}))";
                var sr = searcher.FindOne();
                if (sr == null) return null;

                var entry = sr.GetDirectoryEntry();
                // objectSid is stored in binary. SecurityIdentifier turns it into the textual
                // "S-1-..." form.
                byte[] sidBytes = (byte[])entry.Properties["objectSid"][0];
                var sid = new SecurityIdentifier(sidBytes, 0);
                return sid.Value;   // gibt den S-1-5-21-DomainSID-RID String zurück
            }
        }

        /// <summary>
        /// Formatiert Name nach NamingConvention
        /// </summary>
        private string FormatName(cLiamNamingConvention conv, string serviceName, IDictionary<string, string> tags)
        {
            var name = conv.NamingTemplate.Replace("{{NAME}}", serviceName);
            foreach (var kv in tags)
                name = name.Replace("{{" + kv.Key + "}}", kv.Value);
            return name;
        }

        /// <summary>
        /// Legt die AD-Gruppe an, falls nicht vorhanden, inkl. Sicherheits- oder Verteilergruppe.
        /// </summary>
        private void EnsureGroup(
            string groupName,  
            cLiamNamingConvention conv,
            string description,
            string managedByDn,
            eLiamAccessRoleScopes groupScope,
            ADGroupType groupType)
        {
            // An existing group is left as it is: description, managedBy, type and scope are not
            // updated.
            if (!GroupExists(groupName))
            {
                using (var root = new System.DirectoryServices.DirectoryEntry(_ldapRoot, _user, _password, AuthenticationTypes.Secure))
                {
                    // The CN is the same as the sAMAccountName. The object is only written to the
                    // directory at CommitChanges.
                    var grp = root.Children.Add($"CN={groupName}", "group");
                    grp.Properties["sAMAccountName"].Value = groupName;
                    grp.Properties["displayName"].Value = groupName;
                    // 0x80000000 is the security-group bit; it is combined with the scope bit, for
                    // example 0x80000000 | 0x4 for a domain-local security group.
                    int groupTypeValue = groupType == ADGroupType.Security
                                         ? unchecked((int)0x80000000)  // Security-Flag
                                         : 0;                         // Distribution
                    // For example, a security group with DomainLocal scope gets 0x80000000 | 0x4,
                    // which is the int -2147483644. A distribution group with Global scope gets
                    // 0x2.
                    grp.Properties["groupType"].Value = groupTypeValue | GetScopeBit(groupScope);

                    if (!string.IsNullOrEmpty(description))
                        grp.Properties["description"].Value = description;
                    if (managedByDn != null)
                        grp.Properties["managedBy"].Value = managedByDn;

                    grp.CommitChanges();
                }
                // Waits until the new group is visible to GroupExists, so the following lookups
                // can find it.
                WaitReplication(groupName, TimeSpan.FromMinutes(2));
            }
        }

        private bool GroupExists(string name)
        {
            // Searches the whole domain, as account names must be unique there; LDAP compares
            // sAMAccountName without regard to case.
            using (var root = new DirectoryEntry("LDAP://" + _provider.Domain, _user, _password, AuthenticationTypes.Secure))
            using (var searcher = new DirectorySearcher(root))
            {
                searcher.Filter = $"(sAMAccountName={EscapeLdapFilterValue(name)})";
                return searcher.FindOne() != null;
            }
        }

        /// <summary>
        /// Polls every two seconds. When the timeout passes, it returns without error, so callers
        /// cannot tell whether the group became visible.
        /// </summary>
        private void WaitReplication(string groupName, TimeSpan timeout)
        {
            var sw = Stopwatch.StartNew();
            while (sw.Elapsed < timeout)
            {
                if (GroupExists(groupName))
                    return;
                Thread.Sleep(2000);
            }
        }

        private string GetDistinguishedName(string name)
        {
            using (var root = new System.DirectoryServices.DirectoryEntry(_ldapRoot, _user, _password, AuthenticationTypes.Secure))
            using (var searcher = new System.DirectoryServices.DirectorySearcher(root))
            {
                searcher.Filter = $"(&(objectClass=group)(sAMAccountName={EscapeLdapFilterValue(name)}))";
                var sr = searcher.FindOne();
                // Returns null when no group with this name exists under the group path.
                return sr?.Properties["distinguishedName"]?[0]?.ToString();
            }
        }

        /// <summary>
        /// liefert das bit, welches den gruppenbereich wiedergibt.
        /// </summary>
        private int GetScopeBit(eLiamAccessRoleScopes scope)
        {
            // Maps the scope to a groupType scope bit: 0x4 domain local, 0x2 global, 0x8
            // universal.
            switch (scope)
            {
                case eLiamAccessRoleScopes.DomainLocal:       // 3 = DomainLocal
                    return 0x00000004;
                case eLiamAccessRoleScopes.Global:   // 2 = Global
                    return 0x00000002;
                case eLiamAccessRoleScopes.Universal:   // 1 = Universal
                    return 0x00000008;
                default:
                    // Any other scope value is treated as DomainLocal.
                    return 0x00000004; // Fallback auf DomainLocal
            }
        }
        /// <summary>
        /// Security is 0, so it is the default value of this enum.
        /// </summary>
        public enum ADGroupType
        {
            Security = 0,
            Distribution = 1
        }
    }
}
