/*
 * Represents one NTFS folder as a LIAM data area and finds the groups that grant access to it. The
 * constructor derives the folder's id and its parent's id by hashing their paths. It then reads
 * the folder's ACL and maps each group found there to the owner, write, read or traverse role,
 * using the provider's naming-convention patterns. Under the AGDLP strategy, a matching global
 * group that is a member of the domain-local group on the ACL takes that group's place.
 * GetOwnersAsync later reads the owner identifier set this way, or OwnerRef when that is set, and
 * asks the provider's AD class for that group's members.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

using LORDALIX.Logging;
using LiamNtfs;
using LiamAD;
using PELRATOR;
using System.Security.Cryptography;
using System.Text;

namespace LORDALIX.LIAM
{
    public class cLiamNtfsFolder : cLiamDataAreaBase
    {
        /// <summary>
        /// Hides the base class's Provider with the NTFS provider type, so the AD class, naming
        /// conventions and group strategy can be reached without casts; the constructor also hands
        /// the same object to the base class.
        /// </summary>
        new public readonly cLiamProviderNtfs Provider = null;
        public readonly cLiamNtfsShare Share = null;
        public readonly cLiamNtfsFolder NtfsRootFolder = null;

        /// <summary>
        /// Each of the four identifiers keeps "S-1-0-0" unless assignPermissionGroups finds a
        /// matching ACL group for that role; it then holds that group's SID, or a global group's
        /// UID under AGDLP. GetMembersAsync can also overwrite the owner identifier from OwnerRef.
        /// </summary>
        public string OwnerGroupIdentifier = "S-1-0-0";
        public string WriteGroupIdentifier = "S-1-0-0";
        public string ReadGroupIdentifier = "S-1-0-0";
        public string TraverseGroupIdentifier = "S-1-0-0";

        public cLiamNtfsFolder(cLiamProviderNtfs Provider, cLiamNtfsShare share, cLiamNtfsFolder ntfsRootFolder, cNtfsResultFolder NtfsFolder) : base(Provider)
        {
            cNtfsResultBase ParentEntry = NtfsFolder.Parent;

            this.Provider = Provider;               // save reference for later access
            NtfsRootFolder = ntfsRootFolder;
            Share = share;

            // UID is a hash of the full path, so the same path string always gives the same UID,
            // while any difference in case or separators gives a different one.
            TechnicalName = NtfsFolder.Path;
            UID = GetUniqueDataAreaID(NtfsFolder.Path);

            // Name is the last path segment; for example, a path ending in "\Projects\A" gives
            // "A".
            DisplayName = new System.IO.DirectoryInfo(NtfsFolder.Path).Name;

            Level = NtfsFolder.Level;
            DataType = eLiamDataAreaTypes.NtfsFolder;
            SupportsPermissions = true;

            CreatedDate = NtfsFolder.CreatedDate;
            
            if (ParentEntry != null)
            {
                // The parent path is hashed the same way as UID, so a parent folder's UID equals
                // this ParentUID when both paths are written alike.
                ParentUID = GetUniqueDataAreaID(ParentEntry.Path);
            }
            else if (Level==1)  // for folders on level 1 we use the configured RootPath as parent
            {
                // At other levels without a parent entry, ParentUID keeps whatever the base class
                // set.
                ParentUID = GetUniqueDataAreaID(Provider.RootPath);
            }
            // Runs last because it writes the group identifiers, and OwnerRef may override the
            // owner group later. It is waited for on the thread pool, so the identifiers are set
            // and its exceptions reach the caller when the constructor returns.
            Task.Run(() => assignPermissionGroups(Provider, NtfsFolder)).GetAwaiter().GetResult();
        }

        /// <summary>
        /// A null result means failure: the AD class was missing, there was no owner group, or an
        /// exception was thrown; GetMembersAsync has already logged each of these.
        /// </summary>
        public override async Task<List<cLiamUserInfo>> GetOwnersAsync()
        {
            MethodBase CM = MethodBase.GetCurrentMethod();
            cLogManager.LogMethodBegin(CM);

            try
            {
                return await GetMembersAsync(true);
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
                return null;
            }
            finally
            {
                cLogManager.LogMethodEnd(CM);
            }
        }


        private async Task<List<cLiamUserInfo>> GetMembersAsync(bool owners)
        {
            MethodBase CM = MethodBase.GetCurrentMethod();
            cLogManager.LogMethodBegin(CM);

            try
            {
                var AD = Provider?.activeDirectoryBase;
                if (AD == null)
                {
                    cLogManager.LogEntry($"Could not get ad class from Provider for folder '{TechnicalName}'", LogLevels.Error);
                    return null;
                }

                // A non-null OwnerRef replaces the owner group found on the ACL and is stored back
                // in the field, so later readers of OwnerGroupIdentifier see it too.
                OwnerGroupIdentifier = OwnerRef ?? OwnerGroupIdentifier;

                // No query runs when owners is false or the owner identifier is empty. In that
                // case lstMembers is null, so the method logs an error and returns null. It yields
                // a list only for owners.
                var lstMembers = owners && !string.IsNullOrEmpty(OwnerGroupIdentifier) ? await AD.GetMembersAsync(OwnerGroupIdentifier) : null;
                if (lstMembers == null)
                {
                    cLogManager.LogEntry($"Could not get owner list for folder '{TechnicalName}'", LogLevels.Error);
                    return null;
                }

                List<cLiamUserInfo> RetVal = new List<cLiamUserInfo>(lstMembers.Count);
                cLogManager.LogEntry($"Owners for folder found: {lstMembers.Count}", LogLevels.Info);

                foreach (var MemberEntry in lstMembers.Values)
                {
                    // The user principal name comes from the member cast to cADUserResult, while
                    // DisplayName and SID come from the base entry.
                    cLiamUserInfo User = new cLiamUserInfo
                    {
                        DisplayName = MemberEntry.DisplayName,
                        UserPrincipalName = ((MemberEntry as cActiveDirectoryBase.cADUserResult).UserPrincipalName),
                        SID = MemberEntry.ID,
                    };

                    RetVal.Add(User);
                }

                return RetVal;
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
                return null;
            }
            finally
            {
                cLogManager.LogMethodEnd(CM);
            }
        }

        /// <summary>
        /// Reads the folder's ACL once and walks its rules in order. When several rules match the
        /// same role, the last one overwrites the earlier ones.
        /// </summary>
        private async Task assignPermissionGroups(cLiamProviderNtfs Provider, cNtfsResultFolder NtfsFolder)
        {
            var ACLs = Provider.activeDirectoryBase.GetAccessControlList(NtfsFolder.Path);

            // The strategy decides which scope is used: Ntfs_AGP takes Global conventions and
            // Ntfs_AGDLP takes DomainLocal ones. First throws InvalidOperationException when
            // nothing fits, which includes any other strategy, and the exception reaches the
            // constructor's caller.
            var ownerNamingConvention =
                Provider.NamingConventions.First(
                    i => i.AccessRole == eLiamAccessRoles.Owner &&
                        ((Provider.GroupStrategy == eLiamGroupStrategies.Ntfs_AGP && i.Scope == eLiamAccessRoleScopes.Global) ||
                         (Provider.GroupStrategy == eLiamGroupStrategies.Ntfs_AGDLP && i.Scope == eLiamAccessRoleScopes.DomainLocal)
                        )
                        );

            var writeNamingConvention =
                Provider.NamingConventions.First(
                    i => i.AccessRole == eLiamAccessRoles.Write &&
                        ((Provider.GroupStrategy == eLiamGroupStrategies.Ntfs_AGP && i.Scope == eLiamAccessRoleScopes.Global) ||
                         (Provider.GroupStrategy == eLiamGroupStrategies.Ntfs_AGDLP && i.Scope == eLiamAccessRoleScopes.DomainLocal)
                        )
                        );

            var readNamingConvention =
                Provider.NamingConventions.First(
                    i => i.AccessRole == eLiamAccessRoles.Read &&
                        ((Provider.GroupStrategy == eLiamGroupStrategies.Ntfs_AGP && i.Scope == eLiamAccessRoleScopes.Global) ||
                         (Provider.GroupStrategy == eLiamGroupStrategies.Ntfs_AGDLP && i.Scope == eLiamAccessRoleScopes.DomainLocal)
                        )
                        );

            // Traverse ignores scope and takes the first Traverse convention. Its Wildcard may be
            // empty, which switches traverse matching off below.
            var traverseNamingConvention =
                Provider.NamingConventions.First(
                    i => i.AccessRole == eLiamAccessRoles.Traverse
                        );

            foreach (System.Security.AccessControl.FileSystemAccessRule rule in ACLs)
            {
                // Rules whose identity is S-1-1-0 are skipped before any directory lookup.
                if (rule.IdentityReference.Value == "S-1-1-0")
                    continue;

                // SIDs for which FindByIdentity returns null are passed over without logging. The
                // principal is disposed once its if-block ends.
                using (var grp = System.DirectoryServices.AccountManagement.GroupPrincipal.FindByIdentity(Provider.activeDirectoryBase.adContext, System.DirectoryServices.AccountManagement.IdentityType.Sid, rule.IdentityReference.Value))
                if (grp != null)
                {
                    cLogManager.DefaultLogger.LogEntry(LogLevels.Info, "Try matching: " + grp.Name);

                    // Roles are tested against sAMAccountName in the order owner, write, read,
                    // traverse. Each Wildcard is used as a case-insensitive regular expression,
                    // and a group matching several patterns counts only for the first.
                    if (System.Text.RegularExpressions.Regex.IsMatch(grp.SamAccountName, ownerNamingConvention.Wildcard, System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                    {
                        OwnerGroupIdentifier = rule.IdentityReference.Value;
                        if (Provider.GroupStrategy == eLiamGroupStrategies.Ntfs_AGDLP)
                        {
                            // The group's distinguished name is escaped before it goes into the
                            // filter; for example, CN=Team (A) becomes CN=Team \28A\29. The query
                            // returns the groups whose memberOf contains this domain-local group.
                            string ldapFilter = $"memberOf={EscapeLdapFilterValue(grp.DistinguishedName)}";

                            var res = await Provider.activeDirectoryBase.RequestSecurityGroupsListAsync(ldapFilter);

                            // This lookup happens only on this path. It throws like the ones above
                            // when no Global owner convention exists, even though the strategy
                            // selected DomainLocal ones.
                            var ownerNamingConventionGlobal = Provider.NamingConventions.First(
                                i => i.AccessRole == eLiamAccessRoles.Owner && i.Scope == eLiamAccessRoleScopes.Global
                            );

                            foreach (var memberItem in res)
                            {
                                var SecurityGroup = new cLiamAdGroup(this.Provider, (cActiveDirectoryBase.cSecurityGroupResult)memberItem.Value);
                                // A member group whose TechnicalName matches the Global pattern
                                // replaces the domain-local SID with its UID. If several match,
                                // the last one enumerated wins; if none matches, the domain-local
                                // SID stays.
                                if (System.Text.RegularExpressions.Regex.IsMatch(SecurityGroup.TechnicalName, ownerNamingConventionGlobal.Wildcard, System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                                    OwnerGroupIdentifier = SecurityGroup.UID;
                            }
                        }
                    }
                    else
                    if (System.Text.RegularExpressions.Regex.IsMatch(grp.SamAccountName, writeNamingConvention.Wildcard, System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                    {
                        // The same replacement as for owner, using the Global write convention.
                        WriteGroupIdentifier = rule.IdentityReference.Value;
                        if (Provider.GroupStrategy == eLiamGroupStrategies.Ntfs_AGDLP)
                        {
                            string ldapFilter = $"memberOf={EscapeLdapFilterValue(grp.DistinguishedName)}";

                            var res = await Provider.activeDirectoryBase.RequestSecurityGroupsListAsync(ldapFilter);

                            var writeNamingConventionGlobal = Provider.NamingConventions.First(
                                i => i.AccessRole == eLiamAccessRoles.Write && i.Scope == eLiamAccessRoleScopes.Global
                            );

                            foreach (var memberItem in res)
                            {
                                var SecurityGroup = new cLiamAdGroup(this.Provider, (cActiveDirectoryBase.cSecurityGroupResult)memberItem.Value);
                                if (System.Text.RegularExpressions.Regex.IsMatch(SecurityGroup.TechnicalName, writeNamingConventionGlobal.Wildcard, System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                                    WriteGroupIdentifier = SecurityGroup.UID;
                            }
                        }
                    }
                    else
                    if (System.Text.RegularExpressions.Regex.IsMatch(grp.SamAccountName, readNamingConvention.Wildcard, System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                    {
                        // The same replacement as for owner, using the Global read convention.
                        ReadGroupIdentifier = rule.IdentityReference.Value;
                        if (Provider.GroupStrategy == eLiamGroupStrategies.Ntfs_AGDLP)
                        {
                            string ldapFilter = $"memberOf={EscapeLdapFilterValue(grp.DistinguishedName)}";

                            var res = await Provider.activeDirectoryBase.RequestSecurityGroupsListAsync(ldapFilter);

                            var readNamingConventionGlobal = Provider.NamingConventions.First(
                                i => i.AccessRole == eLiamAccessRoles.Read && i.Scope == eLiamAccessRoleScopes.Global
                            );

                            foreach (var memberItem in res)
                            {
                                var SecurityGroup = new cLiamAdGroup(this.Provider, (cActiveDirectoryBase.cSecurityGroupResult)memberItem.Value);
                                if (System.Text.RegularExpressions.Regex.IsMatch(SecurityGroup.TechnicalName, readNamingConventionGlobal.Wildcard, System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                                    ReadGroupIdentifier = SecurityGroup.UID;
                            }
                        }
                    }
                    else
                    if (!string.IsNullOrEmpty(traverseNamingConvention.Wildcard) && System.Text.RegularExpressions.Regex.IsMatch(grp.SamAccountName, traverseNamingConvention.Wildcard, System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                    {
                        // Traverse has no AGDLP step, so the ACL group's SID is kept as it is.
                        TraverseGroupIdentifier = rule.IdentityReference.Value;
                    }
                    else
                    {
                        cLogManager.DefaultLogger.LogEntry(LogLevels.Info, "No match for: " + grp.Name);
                    }
                }
            }
        }

        /// <summary>
        /// Replaces backslash, asterisk, both parentheses and NUL with a backslash followed by
        /// their two hex digits; every other character, including '=' and ',', passes through
        /// unchanged. Null or empty input is returned as given.
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;

            var sb = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                switch (c)
                {
                    case '\\': sb.Append("\\5c"); break;
                    case '*': sb.Append("\\2a"); break;
                    case '(': sb.Append("\\28"); break;
                    case ')': sb.Append("\\29"); break;
                    case '\0': sb.Append("\\00"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Hashes the UTF-8 bytes of the path with MD5 and returns the 16-byte digest as 32
        /// lowercase hex digits. BitConverter writes the bytes 0x0A, 0xFF as "0A-FF", which becomes
        /// "0aff". A null path makes GetBytes throw; the exception is logged and rethrown.
        /// </summary>
        public static string GetUniqueDataAreaID(string fullPath)
        {
            cLogManager.LogMethodBegin(MethodBase.GetCurrentMethod());
            try
            {
                MD5 md5 = new MD5CryptoServiceProvider();
                UTF8Encoding u8encoding = new UTF8Encoding();

                string id = BitConverter.ToString(md5.ComputeHash(u8encoding.GetBytes(fullPath)));
                id = id.ToLower().Replace("-", "");

                return id;
            }
            catch (Exception E)
            {
                cLogManager.DefaultLogger.LogException(E);
                throw;
            }
            finally
            {
                cLogManager.LogMethodEnd(MethodBase.GetCurrentMethod());
            }
        }

        /// <summary>
        /// Hashes TechnicalName, so for a folder built by the constructor the result equals UID.
        /// </summary>
        public string GetUniqueDataAreaID()
        {
            return GetUniqueDataAreaID(TechnicalName);
        }

        /// <summary>
        /// Returns a new empty list whatever Depth is. The null result is reached only when an
        /// exception is thrown and logged.
        /// </summary>
        public override async Task<List<cLiamDataAreaBase>> getChildrenAsync(int Depth = 1)
        {
            MethodBase CM = MethodBase.GetCurrentMethod();
            cLogManager.LogMethodBegin(CM);

            try
            {
                // nothing to do here at the moment
                await Task.Delay(0);
                return new List<cLiamDataAreaBase>();
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
                return null;
            }
            finally
            {
                cLogManager.LogMethodEnd(CM);
            }
        }
    }

}
