/*
 * Represents an Exchange distribution list as a LIAM data area, built either by the constructor
 * directly or through Load, which looks the list up by primary SMTP address via the provider's
 * exchange manager. The constructor sets the identity fields and then starts
 * assignPermissionGroups without awaiting it, so MemberGroupSid and OwnerGroupIdentifier can still
 * hold their defaults right after construction. Owners are read as the list's members, and
 * granting or revoking the Owner role adds or removes the user through the provider, addressing
 * the list by display name. Every other role is rejected, and the area never has children.
 */
using LORDALIX.Logging;
using LORDALIX.LIAM;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.Reflection;
using System.Threading.Tasks;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices;

namespace LORDALIX.LIAM
{
    /// <summary>
    /// Information container for an exchange distribution group object containing LIAM specific information
    /// </summary>
    public class cLiamExchangeDistributionGroup : cLiamDataAreaBase
    {
        /// <summary>
        /// Kept with its Exchange-specific type, unlike the base-class provider, so the
        /// exchangeManager and the group add/remove calls are reachable.
        /// </summary>
        public readonly cLiamProviderExchange Provider = null;

        public readonly string PrimarySmtpAddress;
        /// <summary>
        /// Both SIDs keep this default unless assignPermissionGroups finds a qualifying member
        /// group or owner group.
        /// </summary>
        public string OwnerGroupIdentifier = "S-1-0-0";
        public string MemberGroupSid = "S-1-0-0";
        public readonly string Alias;

        /// <summary>
        /// Erzeugt ein Objekt für eine Exchange Distribution Group
        /// </summary>
        /// <param name="displayName">Name der Gruppe</param>
        /// <param name="primarySmtpAddress">SMTP Adresse</param>
        public cLiamExchangeDistributionGroup(cLiamProviderExchange Provider, string displayName, string primarySmtpAddress, string alias, string objectGuid)
            : base(Provider)
        {
            this.Provider = Provider;

            // The object GUID serves as the technical name, and it is the identity passed to
            // GetDistributionGroupMembers in both GetOwnersAsync and assignPermissionGroups.
            TechnicalName = objectGuid;
            DisplayName = displayName;
            this.PrimarySmtpAddress = primarySmtpAddress;
            Alias = alias;
            // UID combines the type and the address. If the enum's integer value were N, it would
            // read "N|" followed by the SMTP address.
            UID = getUID(primarySmtpAddress);

            Level = 0;

            DataType = eLiamDataAreaTypes.ExchangeDistributionGroup;

            SupportsOwners = true;
            SupportsPermissions = true;

            // assign permission group Sids
            _ = assignPermissionGroups(Provider);
        }

        /// <summary>
        /// Static so that callers can build the same UID from an address alone, without loading the
        /// group.
        /// </summary>
        internal static string getUID(string primarySmtpAddress)
        {
            return $"{(int)eLiamDataAreaTypes.ExchangeDistributionGroup}|{primarySmtpAddress}";
        }

        /// <summary>
        /// Lädt eine Distribution Group anhand der PrimarySmtpAddress
        /// </summary>
        public static async Task<cLiamExchangeDistributionGroup> Load(cLiamProviderExchange Provider, string primarySmtpAddress)
        {
            MethodBase CM = MethodBase.GetCurrentMethod();
            cLogManager.LogMethodBegin(CM);

            try
            {
                // A null lookup and a thrown exception both end in a null return, so callers
                // cannot tell "not found" apart from a failure.
                PSObject dlInfo = Provider.exchangeManager.GetDistributionGroupByAddress(primarySmtpAddress);
                if (dlInfo == null) { return null; }

                string displayName = dlInfo.Properties["DisplayName"]?.Value?.ToString();
                string alias = dlInfo.Properties["Alias"]?.Value?.ToString();
                // This GUID becomes TechnicalName in the constructor.
                string guid = cLiamProviderExchange.ExtractObjectGuid(dlInfo.Properties);

                return new cLiamExchangeDistributionGroup(Provider, displayName, primarySmtpAddress, alias, guid);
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
        /// The list's members are reported as its owners. A null member sequence gives an empty
        /// list, while an exception gives null, so callers must handle both.
        /// </summary>
        public override async Task<List<cLiamUserInfo>> GetOwnersAsync()
        {
            MethodBase CM = MethodBase.GetCurrentMethod();
            cLogManager.LogMethodBegin(CM);

            try
            {
                // The list is identified here by TechnicalName, the object GUID, not by its
                // address or name.
                IEnumerable<PSObject> members = Provider.exchangeManager.GetDistributionGroupMembers(TechnicalName);

                if (members == null)
                { return new List<cLiamUserInfo>(); }

                List<cLiamUserInfo> memberList = new List<cLiamUserInfo>();

                foreach (PSObject member in members)
                {
                    cLiamUserInfo memberEntry = new cLiamUserInfo()
                    {
                        DisplayName = member.Properties["Name"]?.Value?.ToString(),
                        UserPrincipalName = member.Properties["UserPrincipalName"]?.Value?.ToString(),
                        EMail = member.Properties["PrimarySmtpAddress"]?.Value?.ToString(),
                        SID = member.Properties["Sid"]?.Value?.ToString()
                    };
                    memberList.Add(memberEntry);
                }

                return memberList;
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

        public override async Task<cLiamPermissionResult> GrantPermissionAsync(cLiamUserInfo User, eLiamAccessRoles Role)
        {
            MethodBase CM = MethodBase.GetCurrentMethod();
            cLogManager.LogMethodBegin(CM);

            try
            {
                // The Owner role is the only one mapped to an Exchange operation. Any other role
                // is logged as a warning and returned as invalid without contacting the provider.
                if (Role != eLiamAccessRoles.Owner)
                {
                    cLogManager.LogEntry($"Only Owner role is supported for distribution groups, requested: {Role}", LogLevels.Warning);
                    return new cLiamPermissionResult() { Valid = false };
                }

                // Ownership is carried out as membership of the list, which is addressed by
                // DisplayName rather than by GUID or address.
                bool success = await Provider.AddMemberToGroup(DisplayName, User.UserPrincipalName, false);

                // The UPN is returned as the reference, and it is the same identifier the provider
                // call used.
                return new cLiamPermissionResult() { Valid = success, UserReference = User.UserPrincipalName };
            }
            catch (Exception E)
            {
                cLogManager.LogException(E, LogLevels.Error);
                return new cLiamPermissionResult() { Valid = false };
            }
            finally
            {
                cLogManager.LogMethodEnd(CM);
            }
        }

        public override async Task<bool> RevokePermissionAsync(cLiamUserInfo User, eLiamAccessRoles Role)
        {
            MethodBase CM = MethodBase.GetCurrentMethod();
            cLogManager.LogMethodBegin(CM);

            try
            {
                if (Role != eLiamAccessRoles.Owner)
                {
                    cLogManager.LogEntry($"Only Owner role is supported for distribution groups, requested: {Role}", LogLevels.Warning);
                    return false;
                }

                // This mirrors GrantPermissionAsync: the user is removed by UPN from the list,
                // which is named by DisplayName.
                return await Provider.RemoveMemberFromGroup(DisplayName, User.UserPrincipalName, false);
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
                return false;
            }
            finally
            {
                cLogManager.LogMethodEnd(CM);
            }
        }

        /// <summary>
        /// A distribution list is a leaf, so Depth is ignored and the result is always empty.
        /// </summary>
        public override async Task<List<cLiamDataAreaBase>> getChildrenAsync(int Depth = -1)
        {
            return new List<cLiamDataAreaBase>();
        }

        private async Task assignPermissionGroups(cLiamProviderExchange Provider)
        {
            MethodBase CM = MethodBase.GetCurrentMethod();
            cLogManager.LogMethodBegin(CM);

            try
            {
                // A naming convention for the ExchangeMLMember role must exist. Without one, the
                // method returns early and both SIDs keep their defaults.
                cLiamNamingConvention nc = Provider.NamingConventions.FirstOrDefault(namingConvention => namingConvention.AccessRole == eLiamAccessRoles.ExchangeMLMember);
                if (nc == null)
                {
                    cLogManager.LogEntry("Naming convention for DL-Member not found", LogLevels.Warning);
                    return;
                }

                IEnumerable<PSObject> groupMembers = Provider.exchangeManager.GetDistributionGroupMembers(TechnicalName);
                // If GetDistributionGroupMembers returns null, the loop throws. The catch below
                // logs that, and the fields stay unchanged.
                foreach (PSObject groupMemberObj in groupMembers)
                {
                    string samAccountName = groupMemberObj.Properties["SamAccountName"]?.Value?.ToString();
                    string groupMemberSid = groupMemberObj.Properties["Sid"]?.Value?.ToString();
                    // Members without a SAM account name or a SID cannot supply a group SID, so
                    // they are skipped.
                    if (string.IsNullOrEmpty(samAccountName) || string.IsNullOrEmpty(groupMemberSid)) { continue; }

                    // Each qualifying member overwrites the field, so with several qualifying
                    // members the last one in the sequence wins.
                    MemberGroupSid = groupMemberSid;
                    cLogManager.LogEntry("Found DL-member group " + samAccountName + " (SID: " + groupMemberSid + ") for distribution list " + DisplayName, LogLevels.Debug);

                    string distinguishedName = groupMemberObj.Properties["DistinguishedName"]?.Value?.ToString();
                    if(!string.IsNullOrEmpty(distinguishedName))
                    {
                        // The owner group is looked up from this member's distinguished name. A
                        // later member's non-null result overwrites OwnerGroupIdentifier, while a
                        // null result leaves the earlier value.
                        cLiamExchangeSecurityGroup ownerGroup = await Provider.GetManagedByGroup(distinguishedName);
                        if(ownerGroup != null)
                        {
                            OwnerGroupIdentifier = ownerGroup.sid;
                            cLogManager.LogEntry("Found owner group " + ownerGroup.TechnicalName + " (SID: " + ownerGroup.sid +") for distribution list " + DisplayName, LogLevels.Debug);
                        }
                    }
                }
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
            }
            finally
            {
                cLogManager.LogMethodEnd(CM);
            }
        }
    }
}
