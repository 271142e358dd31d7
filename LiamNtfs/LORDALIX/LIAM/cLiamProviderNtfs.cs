/*
 * Registers and implements the NTFS provider. Each listing first logs on to the directory through
 * the shared cActiveDirectoryBase. It then either walks the folders under RootPath over a network
 * connection opened with the provider's credential, or reads the directory groups below GroupPath.
 * Failures are logged and kept in lastErrorMessage, which GetLastErrorMessage hands out, while the
 * listing methods return null. Creating a folder hands the provider's configuration, custom tags
 * and naming conventions to DataArea_FileSystem and runs it on a worker thread.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using LORDALIX.Logging;
using LiamAD;
using LiamNtfs;
using PELRATOR;
using VALNEMEX;
using ZalmeNo;

namespace LORDALIX.LIAM
{
    /// <summary>
    /// Entry of the NTFS plug-in: cLiamProviderBase.CreateInstance calls it for ProviderType Ntfs.
    /// </summary>
    public static class LiamInitializer
    {
        /// <summary>
        /// Each call creates a new provider from the configuration and provider data; nothing is
        /// cached between calls.
        /// </summary>
        public static cLiamProviderBase CreateInstance(cLiamConfiguration LiamConfiguration, cLiamProviderData ProviderData)
        {
            return new cLiamProviderNtfs(LiamConfiguration, ProviderData);
        }
    }

    /// <summary>
    /// Provider for the folders under RootPath on a file share. Their permission groups live in the
    /// directory (Domain, GroupPath) and are named by the naming conventions.
    /// </summary>
    public class cLiamProviderNtfs : cLiamProviderBase
    {
        /// <summary>
        /// Shared by every call of this provider. Each LogonAsync replaces its context and group
        /// path entry, but only when the logon succeeds.
        /// </summary>
        public readonly cActiveDirectoryBase activeDirectoryBase = new cActiveDirectoryBase();
        /// <summary>
        /// Cleared by a successful LogonAsync and set by each failing call; the other methods never
        /// clear it, so an old message can remain after a later success.
        /// </summary>
        private string lastErrorMessage = null;

        public cLiamProviderNtfs(cLiamConfiguration LiamConfiguration, cLiamProviderData ProviderData) : base(LiamConfiguration, ProviderData)
        {
        }

        /// <summary>
        /// Builds the directory logon from Domain, the credential and GroupPath. It returns true
        /// only when the directory accepts the credentials, and the outcome sets or clears
        /// lastErrorMessage.
        /// </summary>
        public override async Task<bool> LogonAsync()
        {
            MethodBase CM = MethodBase.GetCurrentMethod();
            cLogManager.LogMethodBegin(CM);
            try
            {
                // A null Credential passes a null user and a null secret on to the directory
                // logon.
                cADLogonInfo LI = new cADLogonInfo
                {
                    Domain = Domain,
                    User = Credential?.Identification,
                    UserSecret = Credential?.Secret,
                    TargetGroupPath = GroupPath
                };

                bool RetVal = await activeDirectoryBase.LogonAsync(LI);
                // The directory's own refusal reason goes only to the log; this message just names
                // the domain and the user.
                lastErrorMessage = RetVal ? null : $"Logon to '{Domain}' as '{LI.User}' failed";
                return RetVal;
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
                lastErrorMessage = E.Message;
                return false;
            }
            finally
            {
                cLogManager.LogMethodEnd(CM);
            }
        }

        /// <summary>
        /// The share (RootPath, level 0) and the folders below it down to MaxDepth levels; a
        /// negative MaxDepth takes the provider's MaxDepth. Null when the logon or the share fails.
        /// </summary>
        public override async Task<List<cLiamDataAreaBase>> getDataAreasAsync(int MaxDepth = -1)
        {
            MethodBase CM = MethodBase.GetCurrentMethod();
            cLogManager.LogMethodBegin(CM);
            try
            {
                // Each listing logs on anew. When that fails, null comes back and lastErrorMessage
                // holds the message LogonAsync left.
                if (!await LogonAsync())
                    return null;

                // For example, a MaxDepth of -1 with a provider MaxDepth of 2 lists the share, its
                // folders at level 1 and their subfolders at level 2.
                if (MaxDepth < 0)
                    MaxDepth = this.MaxDepth;

                List<cLiamDataAreaBase> DataAreas = new List<cLiamDataAreaBase>();
                // The connection to RootPath stays open for the whole folder walk and is closed by
                // the using block before the list is returned.
                using (new cNetworkConnection(RootPath, Credential?.Identification, Credential?.Secret))
                {
                    // The share always comes first in the list, at level 0, followed by the
                    // folders in depth-first order.
                    cLiamNtfsShare Share = new cLiamNtfsShare(this, new cNtfsResultBase { Path = RootPath });
                    DataAreas.Add(Share);
                    // Level-1 folders get a null parent result. The share is passed separately so
                    // that every folder receives it.
                    addFolders(Share, RootPath, null, 1, MaxDepth, DataAreas);
                }
                return DataAreas;
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
                lastErrorMessage = E.Message;
                return null;
            }
            finally
            {
                cLogManager.LogMethodEnd(CM);
            }
        }

        /// <summary>
        /// Walks depth-first: each folder is added just before its own subfolders. The recursion
        /// stops once Level exceeds MaxDepth, so a MaxDepth of 0 yields no folders at all. A folder
        /// that cannot be read throws out of the whole walk, and getDataAreasAsync turns that into
        /// null.
        /// </summary>
        private void addFolders(cLiamNtfsShare Share, string Path, cNtfsResultBase Parent, int Level, int MaxDepth, List<cLiamDataAreaBase> DataAreas)
        {
            if (Level > MaxDepth)
                return;

            foreach (string FolderPath in Directory.GetDirectories(Path))
            {
                // The creation time is stored in UTC as round-trip text ending in Z, and Parent
                // links each folder to the result one level up.
                cNtfsResultFolder Folder = new cNtfsResultFolder
                {
                    Path = FolderPath,
                    Level = Level,
                    CreatedDate = Directory.GetCreationTimeUtc(FolderPath).ToString("o"),
                    Parent = Parent
                };
                DataAreas.Add(new cLiamNtfsFolder(this, Share, null, Folder));
                addFolders(Share, FolderPath, Folder, Level + 1, MaxDepth, DataAreas);
            }
        }

        /// <summary>
        /// The UID is a hash of the path, so the data area is found among the listed ones.
        /// </summary>
        public override async Task<cLiamDataAreaBase> LoadDataArea(string UID)
        {
            // Lists down to the provider's MaxDepth and compares UIDs. A folder deeper than
            // MaxDepth is therefore not found, and null comes back, as it also does when the
            // listing fails.
            List<cLiamDataAreaBase> DataAreas = await getDataAreasAsync(MaxDepth);
            return DataAreas?.FirstOrDefault(DataArea => DataArea.UID == UID);
        }

        /// <summary>
        /// The directory groups matching groupFilter (and GroupRegEx, when set, on their names).
        /// </summary>
        public override async Task<List<cLiamDataAreaBase>> getSecurityGroupsAsync(string groupFilter)
        {
            MethodBase CM = MethodBase.GetCurrentMethod();
            cLogManager.LogMethodBegin(CM);
            try
            {
                if (!await LogonAsync())
                    return null;

                cActiveDirectoryBase.cADCollectionBase SGL = await activeDirectoryBase.RequestSecurityGroupsListAsync(groupFilter);
                if (SGL == null)
                {
                    lastErrorMessage = $"Could not read the security groups for '{groupFilter}'";
                    return null;
                }

                List<cLiamDataAreaBase> SecurityGroups = new List<cLiamDataAreaBase>();
                foreach (var Entry in SGL)
                {
                    // GroupRegEx matches anywhere in the display name unless it is anchored. A
                    // group without displayName falls back to its name, and a null name makes
                    // Regex.Match throw, so the whole call returns null.
                    if (!string.IsNullOrEmpty(GroupRegEx) && !Regex.Match(Entry.Value.DisplayName, GroupRegEx).Success)
                        continue;
                    // The cast holds because the search filter requires objectClass=group, and the
                    // search turns objects of class group into cSecurityGroupResult.
                    SecurityGroups.Add(new cLiamAdGroup(this, (cActiveDirectoryBase.cSecurityGroupResult)Entry.Value));
                }
                return SecurityGroups;
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
                lastErrorMessage = E.Message;
                return null;
            }
            finally
            {
                cLogManager.LogMethodEnd(CM);
            }
        }

        public override string GetLastErrorMessage()
        {
            // Returns an empty string rather than null when no error message is recorded.
            return lastErrorMessage ?? string.Empty;
        }

        /// <summary>
        /// Creates the folder newFolderPath in parentFolderPath, with its permission groups, through
        /// WELVELIA.DataArea_FileSystem. What the provider data holds no field for comes from its
        /// custom tags: the group prefix is the tag PREFIX (the one that fills {{PREFIX}}), the scope
        /// and role postfixes are the tags Filesystem_Group{DomainLocal,Global,Owner,Write,Read,
        /// Traverse}Tag. The provider's own account is the owner of the new area.
        /// </summary>
        public async Task<ResultToken> CreateDataAreaAsync(string newFolderPath, string parentFolderPath)
        {
            MethodBase CM = MethodBase.GetCurrentMethod();
            cLogManager.LogMethodBegin(CM);
            try
            {
                // Missing custom tags reach the creator as empty strings through getTag. Any group
                // strategy other than Ntfs_AGDLP becomes AGP. ConfigID is the same RootPath hash
                // that the share uses as its UID.
                WELVELIA.DataArea_FileSystem Creator = new WELVELIA.DataArea_FileSystem
                {
                    domainName = Domain,
                    username = Credential?.Identification,
                    password = new NetworkCredential(string.Empty, Credential?.Secret).SecurePassword,
                    groupPrefix = getTag("PREFIX"),
                    groupOUPath = GroupPath,
                    baseFolder = RootPath,
                    newFolderPath = newFolderPath,
                    newFolderParent = parentFolderPath,
                    groupPermissionStrategy = GroupStrategy == eLiamGroupStrategies.Ntfs_AGDLP ? PermissionGroupStrategy.AGDLP : PermissionGroupStrategy.AGP,
                    groupDLTag = getTag("Filesystem_GroupDomainLocalTag"),
                    groupGTag = getTag("Filesystem_GroupGlobalTag"),
                    groupOwnerTag = getTag("Filesystem_GroupOwnerTag"),
                    groupWriteTag = getTag("Filesystem_GroupWriteTag"),
                    groupReadTag = getTag("Filesystem_GroupReadTag"),
                    groupTraverseTag = getTag("Filesystem_GroupTraverseTag"),
                    groupCustomTags = CustomTags,
                    ownerUserSids = getOwnerSids(),
                    ConfigID = cLiamNtfsFolder.GetUniqueDataAreaID(RootPath)
                };

                // Only naming conventions for the Owner, Write, Read and Traverse roles become
                // templates; all other roles are skipped. Scope Global and Universal map directly,
                // and every other scope becomes a domain local group.
                foreach (cLiamNamingConvention NC in NamingConventions)
                {
                    SecurityGroupType? Type = NC.AccessRole == eLiamAccessRoles.Owner ? SecurityGroupType.Owner
                        : NC.AccessRole == eLiamAccessRoles.Write ? SecurityGroupType.Write
                        : NC.AccessRole == eLiamAccessRoles.Read ? SecurityGroupType.Read
                        : NC.AccessRole == eLiamAccessRoles.Traverse ? SecurityGroupType.Traverse
                        : (SecurityGroupType?)null;
                    if (Type == null)
                        continue;

                    Creator.templates.Add(new IAM_SecurityGroupTemplate
                    {
                        NamingTemplate = NC.NamingTemplate,
                        DescriptionTemplate = NC.DescriptionTemplate,
                        WildcardTemplate = NC.Wildcard,
                        Type = Type.Value,
                        Scope = NC.Scope == eLiamAccessRoleScopes.Global ? GroupScope.Global
                            : NC.Scope == eLiamAccessRoleScopes.Universal ? GroupScope.Universal
                            : GroupScope.Local
                    });
                }

                // createDataArea runs on a worker thread, and its ResultToken is returned as it
                // is. Only an exception yields the token below, with error id 30000 and the
                // exception message.
                return await Task.Run(() => Creator.createDataArea());
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
                lastErrorMessage = E.Message;
                return new ResultToken(CM.ToString()) { resultErrorId = 30000, resultMessage = E.Message };
            }
            finally
            {
                cLogManager.LogMethodEnd(CM);
            }
        }

        private string getTag(string Key)
        {
            // A key missing from CustomTags gives an empty string instead of a lookup failure.
            return CustomTags.TryGetValue(Key, out string Value) ? Value : string.Empty;
        }

        /// <summary>
        /// The SID of the provider's account, looked up in the directory; null when not found.
        /// </summary>
        private List<string> getOwnerSids()
        {
            // Opens its own context with the provider credential rather than using the shared one,
            // and disposes it after the lookup.
            using (PrincipalContext Context = new PrincipalContext(ContextType.Domain, Domain, Credential?.Identification, Credential?.Secret))
            {
                // Looks up the account by the same identification it logged on with;
                // FindByIdentity with a plain string tries every identity type, such as SAM name,
                // UPN or SID.
                UserPrincipal Owner = UserPrincipal.FindByIdentity(Context, Credential?.Identification);
                // When the account is found, the list holds exactly its one SID.
                return Owner == null ? null : new List<string> { Owner.Sid.Value };
            }
        }
    }
}
