/*
 * Exposes Active Directory security groups through the provider abstraction. A static factory
 * builds the provider, and each provider entry point first checks that the license is valid and
 * lists the AD module, then logs on with the inherited domain, credential and group path. Group
 * lists from the provider's cActiveDirectoryBase instance are filtered by GroupRegEx and wrapped
 * as data areas. Each wrapped area keeps its provider, so owner lookups reuse the same AD instance
 * the provider logged on with.
 */
using LORDALIX.Licensing;
using LORDALIX.Logging;
using LORDALIX.Matrix42.ServerInfo;
using LiamAD;
using System;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using static LiamAD.cActiveDirectoryBase;
using cADCollectionBase = LiamAD.cActiveDirectoryBase.cADCollectionBase;

namespace LORDALIX.LIAM
{
    /// <summary>
    /// Entry point used to obtain the AD provider; it always returns a new cLiamProviderAD and does
    /// no license check at construction time.
    /// </summary>
    public static class LiamInitializer
    {
        public static cLiamProviderBase CreateInstance(cLiamConfiguration LiamConfiguration, cLiamProviderData ProviderData)
        {
            return new cLiamProviderAD(LiamConfiguration, ProviderData);
        }
    }

    /// <summary>
    /// This class brings the existing AD functions to be used by the abstraction layer
    /// </summary>
    public class cLiamProviderAD : cLiamProviderBase
    {
        /// <summary>
        /// License module key; every license check in this file requires the license to be valid
        /// and to contain this id among its modules.
        /// </summary>
        public static Guid adModuleId = new Guid("e820a625-0653-ee11-b886-00155d300101");
        /// <summary>
        /// Receives this provider in the constructor; CreateServiceGroups only delegates to it.
        /// </summary>
        private readonly ADServiceGroupCreator _serviceGroupCreator;
        /// <summary>
        /// One AD instance per provider; logon, group listing and the owner lookups of every data
        /// area built here all go through it.
        /// </summary>
        public readonly cActiveDirectoryBase activeDirectoryBase = new cActiveDirectoryBase();

        /// <summary>
        /// Written only on the license failure in LogonAsync() and on a logon exception; nothing
        /// clears it, so a later successful logon leaves the old message in place.
        /// </summary>
        private string lastErrorMessage = string.Empty;

        public cLiamProviderAD(cLiamConfiguration LiamConfiguration, cLiamProviderData ProviderData)
         : base(LiamConfiguration, ProviderData)
        {
            _serviceGroupCreator = new ADServiceGroupCreator(this);
        }

        public override string GetLastErrorMessage()
        {
            return lastErrorMessage;
        }

        /// <summary>
        /// Passes all arguments through unchanged; unless the caller chooses otherwise, groups are
        /// requested with global scope and distribution type, and with null description, owner and
        /// member lists.
        /// </summary>
        public List<System.Tuple<string, string, string, string>> CreateServiceGroups(string serviceName, string description = null, eLiamAccessRoleScopes gruppenbereich = eLiamAccessRoleScopes.Global, ADServiceGroupCreator.ADGroupType gruppentyp = ADServiceGroupCreator.ADGroupType.Distribution, IEnumerable<string> ownerSidList = null, IEnumerable<string> memberSidList = null)
        {
            return _serviceGroupCreator.EnsureServiceGroups(serviceName, description, gruppenbereich, gruppentyp, ownerSidList, memberSidList);
        }

        /// <summary>
        /// Parameterless override used by the abstraction; it adds the license gate and records the
        /// error text, while the listing methods call the bool overload directly because they run
        /// their own license check first.
        /// </summary>
        public override async Task<bool> LogonAsync()
        {
            if (!cLORDALIXLicenseM42ESM.Instance.IsValid || !cLORDALIXLicenseM42ESM.Instance.Modules.ContainsKey(adModuleId))
            {
                cLogManager.LogEntry("Error: License not valid", LogLevels.Error);
                lastErrorMessage = "License not valid";
                return false;
            }

            return await LogonAsync(true);
        }

        /// <summary>
        /// Builds logon info from the inherited Domain, Credential and GroupPath; a null Credential
        /// gives a null user and secret rather than an exception.
        /// </summary>
        public async Task<bool> LogonAsync(bool force = false)
        {
            MethodBase CM = System.Reflection.MethodInfo.GetCurrentMethod();
            cLogManager.LogMethodBegin(CM);
            try
            {
                cADLogonInfo LI = new cADLogonInfo
                {
                    Domain = Domain,
                    User = Credential?.Identification,
                    UserSecret = Credential?.Secret,
                    TargetGroupPath = GroupPath
                };

                return await activeDirectoryBase.LogonAsync(LI);
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
                lastErrorMessage = E.Message;
            }
            finally
            {
                cLogManager.LogMethodEnd(CM);
            }
            // Reached only after an exception, so callers see false and can read the cause through
            // GetLastErrorMessage.
            return false;
        }

        public override async Task<List<cLiamDataAreaBase>> getDataAreasAsync(int Depth = -1)
        {
            MethodBase CM = System.Reflection.MethodInfo.GetCurrentMethod();
            cLogManager.LogMethodBegin(CM);
            try
            {
                // A license failure yields an empty list, while a failed logon, an empty
                // GroupPath, a null AD result or any exception yields null, so callers can tell
                // the two outcomes apart.
                if (!cLORDALIXLicenseM42ESM.Instance.IsValid || !cLORDALIXLicenseM42ESM.Instance.Modules.ContainsKey(adModuleId))
                {
                    cLogManager.LogEntry("Error: License not valid", LogLevels.Error);
                    return new List<cLiamDataAreaBase>();
                }
                if (!await LogonAsync(false))
                    return null;

                if (string.IsNullOrEmpty(GroupPath))
                    return null;

                // get AD groups
                cADCollectionBase rawList = await activeDirectoryBase.RequestSecurityGroupsListAsync(GroupFilter);

                // A null AD result ends with null. The steps below keep groups whose DisplayName
                // matches GroupRegEx (all groups if it is empty), then drop every group whose own
                // SID appears as ManagedBySID in any listed group, itself included. Example: A
                // with ID S1 managed by S2 and B with ID S2 and no manager give the set {S2}, so
                // only A remains. A null DisplayName while a regex is set, or an entry that is not
                // a cSecurityGroupResult, throws, and the method returns null.
                if (rawList == null) return null;

                // Zwischen-Liste für alle passenden SecurityGroups + deren "managedBy"
                var allResults = rawList.Where(entry => string.IsNullOrEmpty(GroupRegEx) || Regex.Match(entry.Value.DisplayName, GroupRegEx).Success)
                                        .Select(entry => (cSecurityGroupResult)entry.Value)
                                        .ToList();

                // alle SIDs sammeln, die einem anderen Eintrag als "managedBy" zugewiesen sind
                var managedBySids = new HashSet<string>(
                    allResults
                        .Select(r => r.ManagedBySID)
                        .Where(m => !string.IsNullOrEmpty(m))
                );

                // nur diejenigen behalten, bei denen ihr eigener ID nicht als ManagedBySID in **irgendeinem** anderen Eintrag vorkommt
                var filteredResults = allResults
                    .Where(r => !managedBySids.Contains(r.ID))
                    .ToList();

                var SecurityGroups = new List<cLiamDataAreaBase>();

                foreach (var secGroup in filteredResults)
                {
                    // Each remaining group becomes a data area bound to this provider, so its
                    // owner lookups reuse this provider's AD instance.
                    SecurityGroups.Add(new cLiamAdGroupAsDataArea(this, secGroup));
                }

                return SecurityGroups;
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
            }
            finally
            {
                cLogManager.LogMethodEnd(CM);
            }
            return null;
        }

        /// <summary>
        /// Unlike getDataAreasAsync, this takes the filter from the caller instead of GroupFilter,
        /// keeps groups that manage others, and wraps each match as cLiamAdGroup2. The null and
        /// empty-list outcomes are the same.
        /// </summary>
        public override async Task<List<cLiamDataAreaBase>> getSecurityGroupsAsync(string groupFilter)
        {
            MethodBase CM = System.Reflection.MethodInfo.GetCurrentMethod();
            cLogManager.LogMethodBegin(CM);
            try
            {
                if (!cLORDALIXLicenseM42ESM.Instance.IsValid || !cLORDALIXLicenseM42ESM.Instance.Modules.ContainsKey(adModuleId))
                {
                    cLogManager.LogEntry("Error: License not valid", LogLevels.Error);
                    return new List<cLiamDataAreaBase>();
                }
                if (!await LogonAsync(false))
                    return null;

                if (string.IsNullOrEmpty(GroupPath))
                    return null;

                var SecurityGroups = new List<cLiamDataAreaBase>();

                // get AD groups
                cADCollectionBase SGL = await activeDirectoryBase.RequestSecurityGroupsListAsync(groupFilter);

                if (SGL == null) return null;

                foreach (KeyValuePair<string, cADResultBase> Entry in SGL)
                {

                    // Regex.Match is unanchored, so a display name is kept when the pattern
                    // matches anywhere inside it.
                    if (!string.IsNullOrEmpty(GroupRegEx))
                    {
                        if (!Regex.Match(Entry.Value.DisplayName, GroupRegEx).Success) continue;
                    }

                    cLiamAdGroup2 SecurityGroup = new cLiamAdGroup2(this, (cSecurityGroupResult)Entry.Value);

                    SecurityGroups.Add(SecurityGroup);
                }

                return SecurityGroups;
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);

            }
            finally
            {
                cLogManager.LogMethodEnd(CM);
            }
            return null;
        }


        /// <summary>
        /// Measures the path relative to the inherited RootPath.
        /// </summary>
        public int getDepth(string path)
        {
            return getDepth(base.RootPath, path);
        }
        /// <summary>
        /// Counts separator-split segments after trimming trailing separators. Example: root
        /// C:\Data has 2 segments and folder C:\Data\A\B\ trims to 4, so the depth is 2. Only the
        /// counts are compared, so a folder outside root still gets a number, and a folder above
        /// root gives a negative one. FullName resolves relative paths against the current
        /// directory.
        /// </summary>
        public static int getDepth(DirectoryInfo root, DirectoryInfo folder)
        {

            int rootCount = root.FullName.TrimEnd(System.IO.Path.DirectorySeparatorChar).Split(System.IO.Path.DirectorySeparatorChar).Length;
            int dirCount = folder.FullName.TrimEnd(System.IO.Path.DirectorySeparatorChar).Split(System.IO.Path.DirectorySeparatorChar).Length;

            return dirCount - rootCount;
        }
        public static int getDepth(string root, string folder)
        {
            return getDepth(new DirectoryInfo(root), new DirectoryInfo(folder));
        }


        /// <summary>
        /// Does not query AD. The area is built from the UID alone, which becomes its TechnicalName
        /// and dn, while its UID, DisplayName and Description are whatever the otherwise empty
        /// result object holds.
        /// </summary>
        public override async Task<cLiamDataAreaBase> LoadDataArea(string UID)
        {
            MethodBase CM = System.Reflection.MethodInfo.GetCurrentMethod();
            cLogManager.LogMethodBegin(CM);
            try
            {
                await Task.Delay(0); // to shut the compiler up

                if (!cLORDALIXLicenseM42ESM.Instance.IsValid || !cLORDALIXLicenseM42ESM.Instance.Modules.ContainsKey(adModuleId))
                {
                    cLogManager.LogEntry("Error: License not valid", LogLevels.Error);
                    return null;
                }

                return new cLiamAdGroupAsDataArea(this, new cSecurityGroupResult() { Path = UID });
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
            }
            finally
            {
                cLogManager.LogMethodEnd(CM);
            }
            return null;

        }
    }

    public class cLiamAdGroupAsDataArea : cLiamDataAreaBase
    {
        /// <summary>
        /// Set by the constructor; owners are looked up through its AD instance, and a null
        /// provider makes GetMembersAsync log a warning and return null.
        /// </summary>
        public readonly cLiamProviderAD Provider = null;
        /// <summary>
        /// Copied from the result's Path; used for the managedBy lookup when OwnerRef is empty.
        /// </summary>
        public readonly string dn = null;
        public readonly string scope = null;
        public readonly string ManagedBySID;


        public cLiamAdGroupAsDataArea(cLiamProviderAD Provider, cActiveDirectoryBase.cSecurityGroupResult secGroup)
            : base(Provider)
        {
            UID = secGroup.ID;
            TechnicalName = secGroup.Path;
            DisplayName = secGroup.DisplayName;
            Description = secGroup.Description;
            this.Provider = Provider;

            this.dn = secGroup.Path;
            this.scope = secGroup.Scope.ToString();
            ManagedBySID = secGroup.ManagedBySID;
        }

        public override Task<List<cLiamDataAreaBase>> getChildrenAsync(int Depth = -1)
        {
            // An AD group has no child areas.
            return Task.FromResult(new List<cLiamDataAreaBase>());
        }

        /// <summary>
        /// Delegates with owners set; a null result means no owner source was available or the
        /// lookup failed.
        /// </summary>
        public override async Task<List<cLiamUserInfo>> GetOwnersAsync()
        {
            var CM = MethodInfo.GetCurrentMethod();
            cLogManager.LogMethodBegin(CM);
            try
            {
                return await GetMembersAsync(true);
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
            }
            finally
            {
                cLogManager.LogMethodEnd(CM);
            }
            return null;
        }

        /// <summary>
        /// Picks the owner source. OwnerRef from the base class takes precedence and is passed to
        /// AD.GetMembersAsync; otherwise the managedBy of dn is queried. With owners false, or with
        /// neither value set, there is no source, so the method logs a warning and returns null.
        /// </summary>
        private async Task<List<cLiamUserInfo>> GetMembersAsync(bool owners)
        {
            var CM = MethodInfo.GetCurrentMethod();
            cLogManager.LogMethodBegin(CM);
            try
            {
                cActiveDirectoryBase AD = Provider?.activeDirectoryBase;
                if (AD == null)
                {
                    cLogManager.LogEntry($"Could not get ad class from Provider for folder '{TechnicalName}'", LogLevels.Warning);
                    return null;
                }

                cActiveDirectoryBase.cADCollectionBase lstMembers;
                if (owners &&
                    !string.IsNullOrEmpty(OwnerRef))
                    lstMembers = await AD.GetMembersAsync(OwnerRef);
                else if (owners && !string.IsNullOrEmpty(dn))
                    lstMembers = await AD.GetManagedByMembersAsync(dn);
                else
                    lstMembers = null;

                if (lstMembers == null)
                {
                    cLogManager.LogEntry($"Could not get owner list for folder '{TechnicalName}'", LogLevels.Warning);
                    return null;
                }

                var RetVal = new List<cLiamUserInfo>(lstMembers.Count);

                cLogManager.LogEntry($"Owners for folder found: {lstMembers.Count}", LogLevels.Info);
                foreach (var MemberEntry in lstMembers.Values)
                {
                    // Each member must be a cADUserResult. Any other entry makes the
                    // UserPrincipalName access throw, and the whole call then returns null instead
                    // of a partial list.
                    cLiamUserInfo User = new cLiamUserInfo
                    {
                        DisplayName = MemberEntry.DisplayName,
                        UserPrincipalName = ((MemberEntry as cActiveDirectoryBase.cADUserResult).UserPrincipalName),
                        SID = MemberEntry.ID
                    };

                    RetVal.Add(User);
                }

                return RetVal;

            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
            }
            finally
            {
                cLogManager.LogMethodEnd(CM);
            }
            return null;
        }
    }
}
