/*
 * Connects a provider to Exchange and Active Directory. The constructor builds a PSCredential and
 * an ExchangeManager from the provider data and starts an AD logon. LogonAsync probes the Exchange
 * connection, and the listing methods read shared mailboxes, distribution groups and security
 * groups through the manager, wrapping each record that passes the regex filter in a data area or
 * group object. Shared state is the isLoggedOn flag, which the listing and loading methods check
 * so they log on first when needed, and the last error code and message that SetLastError and
 * ClearLastError keep for callers. GetManagedByGroup resolves a group's managedBy owner over LDAP.
 */
using LORDALIX.Licensing;
using LORDALIX.Logging;
using LORDALIX.Matrix42.ServerInfo;
using LiamAD;
using System;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Management.Automation;
using System.Security.Principal;

namespace LORDALIX.LIAM
{
    /// <summary>
    /// Entry of the Exchange plug-in: cLiamProviderBase.CreateInstance calls it for ProviderType Exchange.
    /// </summary>
    public static class LiamInitializer
    {
        /// <summary>
        /// Builds a fresh provider on each call; the only connection work it starts is the AD logon
        /// begun in the constructor.
        /// </summary>
        public static cLiamProviderBase CreateInstance(cLiamConfiguration LiamConfiguration, cLiamProviderData ProviderData)
        {
            return new cLiamProviderExchange(LiamConfiguration, ProviderData);
        }
    }

    /// <summary>
    /// Provider whose data areas are shared mailboxes and distribution groups. Its async methods
    /// catch and log exceptions and report failure through null or false results, plus the last
    /// error code and message.
    /// </summary>
    public class cLiamProviderExchange : cLiamProviderBase
    {
        public static Guid exchangeModuleId = new Guid("A1E213C3-6517-EA11-4881-000C2980FD95");

        public readonly ExchangeManager exchangeManager;
        private string exchangeUri;
        private PSCredential credential;
        private string organizationalUnit;
        private string lastErrorMessage;
        internal readonly cActiveDirectoryBase activeDirectoryBase = new cActiveDirectoryBase();
        /// <summary>
        /// Starts empty, so GetLastErrorCode returns an empty string until the first failure.
        /// </summary>
        private string lastErrorCode = string.Empty;
        /// <summary>
        /// Set only by LogonAsync; the other async methods call LogonAsync first while it is false.
        /// </summary>
        private bool isLoggedOn = false;

        public cLiamProviderExchange(cLiamConfiguration LiamConfiguration, cLiamProviderData ProviderData) : base(LiamConfiguration, ProviderData)
        {
            exchangeUri = ProviderData.RootPath;

            // The group path, when given, scopes the manager's queries as the organizational unit;
            // otherwise the domain name is used in its place.
            if (!string.IsNullOrEmpty(ProviderData.GroupPath))
                organizationalUnit = ProviderData.GroupPath;
            else
                organizationalUnit = ProviderData.Domain;

            // PSCredential takes the password as a SecureString, so the plain secret is copied in
            // one character at a time; an empty secret gives an empty SecureString.
            System.Security.SecureString securePassword = new System.Security.SecureString();
            foreach (char c in ProviderData.Credential.Secret)
            {
                securePassword.AppendChar(c);
            }

            credential = new PSCredential(ProviderData.Credential.Identification, securePassword);
            exchangeManager = new ExchangeManager(this, exchangeUri, credential, ProviderData.Domain, organizationalUnit);

            // Uses the base-class Domain, Credential and GroupPath, so the AD logon runs with the
            // same account as the Exchange credential.
            cADLogonInfo logonInfo = new cADLogonInfo()
            {
                Domain = this.Domain,
                User = this.Credential?.Identification,
                UserSecret = this.Credential?.Secret,
                TargetGroupPath = this.GroupPath
            };

            // The task is not awaited, so the constructor returns before the AD logon finishes;
            // until adContext is set, GetManagedByGroup returns null.
            activeDirectoryBase.LogonAsync(logonInfo).ConfigureAwait(false);
        }

        /// <summary>
        /// Properties is dynamic so both PowerShell property collections and DirectoryEntry
        /// property collections can be passed; each indexer result is read through .Value.
        /// </summary>
        internal static string ExtractObjectGuid(dynamic properties)
        {
            // Falls back to the "GUID" property only when objectGUID is missing or renders as an
            // empty string.
            dynamic value = properties["objectGUID"]?.Value;
            if (value == null || string.IsNullOrEmpty(value.ToString()))
            {
                value = properties["GUID"]?.Value;
            }

            // Raw AD GUIDs arrive as 16 bytes; any other length makes the Guid constructor throw,
            // which lands in the caller's catch.
            if (value is byte[] bytes)
            {
                return new Guid(bytes).ToString();
            }

            if (value is Guid guid)
            {
                // Formats in the default form of 32 lowercase hex digits grouped 8-4-4-4-12.
                return guid.ToString();
            }

            // Any other value, such as a GUID already held as a string, is passed through
            // ToString; if both properties are absent the result is an empty string.
            return value?.ToString() ?? string.Empty;
        }

        public string GetLastErrorCode()
        {
            return lastErrorCode;
        }

        private void ClearLastError()
        {
            lastErrorCode = string.Empty;
            lastErrorMessage = string.Empty;
        }

        private void SetLastError(string code, string message)
        {
            // A blank code is replaced, so SetLastError(null, "x") stores EXCH_UNKNOWN_ERROR and
            // logs "[EXCH_UNKNOWN_ERROR] x".
            lastErrorCode = string.IsNullOrWhiteSpace(code) ? "EXCH_UNKNOWN_ERROR" : code;
            lastErrorMessage = message ?? string.Empty;
            cLogManager.LogEntry($"[{lastErrorCode}] {lastErrorMessage}", LogLevels.Error);
        }

        /// <summary>
        /// Checks the license, then tests the connection by listing all shared mailboxes; a
        /// non-null list counts as a successful logon.
        /// </summary>
        public override async Task<bool> LogonAsync()
        {
            MethodBase CM = System.Reflection.MethodBase.GetCurrentMethod();
            cLogManager.LogMethodBegin(CM);

            try
            {
                ClearLastError();

                // Fails before any remote call when unlicensed, leaving isLoggedOn unchanged.
                if (!cLORDALIXLicenseM42ESM.Instance.IsValid)
                {
                    SetLastError("EXCH_LOGON_LICENSE_INVALID", "License not valid or Exchange module not licensed");
                    return false;
                }

                try
                {
                    // Attempt a simple get operation to test Exchange connection
                    string errorCode;
                    string errorMessage;
                    // The filter "Name -like '*'" matches every mailbox. The manager signals
                    // failure by returning null and filling the out code and message rather than
                    // by throwing.
                    var testMailboxes = exchangeManager.GetSharedMailboxes("Name -like '*'", out errorCode, out errorMessage);

                    // The manager's code is kept as given, so an empty code becomes
                    // EXCH_UNKNOWN_ERROR in SetLastError.
                    if (testMailboxes == null)
                    {
                        SetLastError(errorCode, $"Failed to connect to Exchange: {errorMessage}");
                        isLoggedOn = false;
                        return false;
                    }

                    if (testMailboxes != null)
                    {
                        cLogManager.LogEntry("Successfully connected to Exchange", LogLevels.Info);
                        isLoggedOn = true;
                        // Clears the error again so callers see no stale code after a successful
                        // logon.
                        ClearLastError();
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    cLogManager.LogException(ex);
                    SetLastError("EXCH_LOGON_EXCEPTION", $"Failed to connect to Exchange: {ex.Message}");
                    isLoggedOn = false;
                    return false;
                }

                SetLastError("EXCH_LOGON_FAILED", "Unknown error connecting to Exchange");
                return false;
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
                SetLastError("EXCH_LOGON_EXCEPTION", $"Exception during Exchange logon: {E.Message}");
                return false;
            }
            finally
            {
                cLogManager.LogMethodEnd(CM);
            }
        }

        public override string GetLastErrorMessage()
        {
            return lastErrorMessage;
        }

        /// <summary>
        /// Lists shared mailboxes first, then distribution groups, in one list, keeping only names
        /// that match DataAreaRegEx when it is set.
        /// </summary>
        public override async Task<List<cLiamDataAreaBase>> getDataAreasAsync(Int32 MaxDepth = -1)
        {
            MethodBase CM = System.Reflection.MethodBase.GetCurrentMethod();
            cLogManager.LogMethodBegin(CM);
            try
            {
                ClearLastError();

                if (!cLORDALIXLicenseM42ESM.Instance.IsValid)
                {
                    // A license failure returns an empty list, while connection and read failures
                    // return null; callers can tell them apart only this way or through the error
                    // code.
                    SetLastError("EXCH_GET_DATAAREAS_LICENSE_INVALID", "License not valid or Exchange module not licensed");
                    return new List<cLiamDataAreaBase>();
                }

                if (!isLoggedOn)
                    if (!await LogonAsync())
                        return null;

                var dataAreas = new List<cLiamDataAreaBase>();

                // Get shared mailboxes
                var sharedMailboxes = exchangeManager.GetSharedMailboxes(null, out string mailboxErrorCode, out string mailboxErrorMsg);
                // A null result from the manager means the read failed; passing null as the filter
                // requests all shared mailboxes.
                if (sharedMailboxes == null)
                {
                    SetLastError(mailboxErrorCode, $"Failed to read shared mailboxes: {mailboxErrorMsg}");
                    return null;
                }

                foreach (var mailbox in sharedMailboxes)
                {
                    var name = mailbox.Properties["DisplayName"]?.Value?.ToString();
                    var alias = mailbox.Properties["Alias"]?.Value?.ToString();
                    var primarySmtpAddress = mailbox.Properties["PrimarySmtpAddress"]?.Value?.ToString();
                    // Read from objectGUID or GUID, whichever is present, in the same string form
                    // as ExtractObjectGuid produces.
                    var guid = ExtractObjectGuid(mailbox.Properties);

                    // Apply regex filter if specified
                    if (!string.IsNullOrEmpty(DataAreaRegEx) && !Regex.Match(name, DataAreaRegEx).Success)
                        continue;

                    // The primary SMTP address is kept because LoadDataArea later reloads an area
                    // by that address.
                    var sm = new cLiamExchangeSharedMailbox(
                        this,
                        name,
                        primarySmtpAddress,
                        alias,
                        guid
                    );
                    dataAreas.Add(sm);
                }

                // Get distribution groups
                var distributionGroups = exchangeManager.GetDistributionGroups(null, out string groupErrorCode, out string groupErrorMsg);
                // A failed group read returns null and discards the mailboxes already collected,
                // so the result is never a partial list.
                if (distributionGroups == null)
                {
                    SetLastError(groupErrorCode, $"Failed to read distribution groups: {groupErrorMsg}");
                    return null;
                }

                foreach (var group in distributionGroups)
                {
                    var name = group.Properties["DisplayName"]?.Value?.ToString();
                    var alias = group.Properties["Alias"]?.Value?.ToString();
                    var primarySmtpAddress = group.Properties["PrimarySmtpAddress"]?.Value?.ToString();
                    var guid = ExtractObjectGuid(group.Properties);

                    // Apply regex filter if specified
                    if (!string.IsNullOrEmpty(DataAreaRegEx) && !Regex.Match(name, DataAreaRegEx).Success)
                        continue;

                    var dg = new cLiamExchangeDistributionGroup(
                        this,
                        name,
                        primarySmtpAddress,
                        alias,
                        guid
                    );
                    dataAreas.Add(dg);
                }

                // Clears the error so a successful listing leaves no code behind from the logon
                // step.
                ClearLastError();
                return dataAreas;
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
                SetLastError("EXCH_GET_DATAAREAS_EXCEPTION", E.Message);
                return null;
            }
            finally
            {
                cLogManager.LogMethodEnd(CM);
            }
        }

        /// <summary>
        /// Resolves a UID whose first item is the numeric data area type and whose second is the
        /// primary SMTP address; any missing or unknown part yields null. No error code is set on
        /// these paths.
        /// </summary>
        public override async Task<cLiamDataAreaBase> LoadDataArea(string UID)
        {
            MethodBase CM = System.Reflection.MethodBase.GetCurrentMethod();
            cLogManager.LogMethodBegin(CM);
            try
            {
                // UID is passed by ref, so each call works on what the previous call left in UID.
                string dataType = cLIAMHelper.getUidItem(ref UID);
                if (string.IsNullOrEmpty(dataType))
                    return null;

                // A non-numeric type, such as "abc", returns null before any logon is attempted.
                if (!Int32.TryParse(dataType, out int dataTypeInt))
                    return null;

                string primarySmtpAddress = cLIAMHelper.getUidItem(ref UID);
                if (string.IsNullOrEmpty(primarySmtpAddress))
                    return null;

                if (!isLoggedOn)
                    if (!await LogonAsync())
                        return null;

                // Only the shared mailbox and distribution group types are handled; any other
                // number, even a defined enum value, goes to default and returns null.
                switch ((eLiamDataAreaTypes)dataTypeInt)
                {
                    case eLiamDataAreaTypes.ExchangeSharedMailbox:
                        return await cLiamExchangeSharedMailbox.Load(this, primarySmtpAddress);

                    case eLiamDataAreaTypes.ExchangeDistributionGroup:
                        return await cLiamExchangeDistributionGroup.Load(this, primarySmtpAddress);

                    default:
                        return null;
                }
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
        /// Same flow as getDataAreasAsync, but for security groups, with groupFilter passed to the
        /// manager unchanged and GroupRegEx applied afterwards to DisplayName.
        /// </summary>
        public override async Task<List<cLiamDataAreaBase>> getSecurityGroupsAsync(string groupFilter)
        {
            MethodBase CM = System.Reflection.MethodBase.GetCurrentMethod();
            cLogManager.LogMethodBegin(CM);
            try
            {
                ClearLastError();

                if (!cLORDALIXLicenseM42ESM.Instance.IsValid)
                {
                    SetLastError("EXCH_GET_SECURITYGROUPS_LICENSE_INVALID", "License not valid or Exchange module not licensed");
                    return new List<cLiamDataAreaBase>();
                }

                if (!isLoggedOn)
                    if (!await LogonAsync())
                        return null;

                var securityGroups = new List<cLiamDataAreaBase>();

                // Get security groups
                var groups = exchangeManager.GetSecurityGroups(groupFilter, out string groupErrorCode, out string groupErrorMsg);
                // A null list means the manager failed; an empty list is a valid result and
                // returns an empty list.
                if (groups == null)
                {
                    SetLastError(groupErrorCode, $"Failed to read security groups: {groupErrorMsg}");
                    return null;
                }

                foreach (var group in groups)
                {
                    var name = group.Properties["DisplayName"]?.Value?.ToString();
                    // The SID arrives already as a string here, while GetManagedByGroup converts
                    // the raw objectSid bytes instead.
                    var sid = group.Properties["Sid"]?.Value?.ToString();
                    var distinguishedName = group.Properties["DistinguishedName"]?.Value?.ToString();
                    var guid = ExtractObjectGuid(group.Properties);

                    // Apply regex filter if specified
                    if (!string.IsNullOrEmpty(GroupRegEx) && !Regex.Match(name, GroupRegEx).Success)
                        continue;

                    // Built from DisplayName, SID, distinguished name and GUID, the same four
                    // values GetManagedByGroup derives for a managing group.
                    var sg = new cLiamExchangeSecurityGroup(
                        this,
                        name,
                        sid,
                        distinguishedName,
                        guid
                    );
                    securityGroups.Add(sg);
                }

                ClearLastError();
                return securityGroups;
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
                SetLastError("EXCH_GET_SECURITYGROUPS_EXCEPTION", E.Message);
                return null;
            }
            finally
            {
                cLogManager.LogMethodEnd(CM);
            }
        }

        /// <summary>
        /// For a shared mailbox, membership means a FullAccess mailbox permission for the member;
        /// for anything else, the member is added to the distribution group.
        /// </summary>
        internal async Task<bool> AddMemberToGroup(string groupName, string member, bool isSharedMailbox)
        {
            try
            {
                if (isSharedMailbox)
                    exchangeManager.AddMailboxPermission(groupName, member, "FullAccess");
                else
                    exchangeManager.AddMemberToDistributionGroup(groupName, member);
                return true;
            }
            catch (Exception ex)
            {
                cLogManager.LogException(ex);
                // Only the message is set here; the error code keeps whatever value it had, and
                // the message is not logged through SetLastError.
                lastErrorMessage = "Error adding member to group: " + ex.Message;
                return false;
            }
        }

        internal async Task<bool> RemoveMemberFromGroup(string groupName, string member, bool isSharedMailbox)
        {
            try
            {
                // Mirrors AddMemberToGroup: removes the FullAccess permission for a shared
                // mailbox, or the distribution group membership otherwise.
                if (isSharedMailbox)
                    exchangeManager.RemoveMailboxPermission(groupName, member, "FullAccess");
                else
                    exchangeManager.RemoveMemberFromDistributionGroup(groupName, member);
                return true;
            }
            catch (Exception ex)
            {
                cLogManager.LogException(ex);
                lastErrorMessage = "Error removing member from group: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Returns the group named in the managedBy attribute of the group at groupDn. It returns
        /// null when the attribute is empty, when the owner is not a group, when the AD context is
        /// not ready, or on any error.
        /// </summary>
        public async Task<cLiamExchangeSecurityGroup> GetManagedByGroup(string groupDn)
        {
            MethodBase CM = System.Reflection.MethodBase.GetCurrentMethod();
            cLogManager.LogMethodBegin(CM);

            try
            {
                // adContext is filled by the AD logon started in the constructor; its absence is
                // treated as not ready rather than as an error code.
                if (activeDirectoryBase.adContext == null)
                {
                    cLogManager.LogEntry("Active Directory context not initialized", LogLevels.Error);
                    return null;
                }

                // Zugriff auf die Gruppe über LDAP
                string ldapPath = $"LDAP://{groupDn}";
                DirectoryEntry groupEntry = null;

                try
                {
                    // Binds with the provider credential using Secure and Sealing, so the
                    // connection is authenticated and encrypted; a null credential passes null
                    // user and password.
                    groupEntry = new DirectoryEntry(ldapPath, Credential?.Identification, Credential?.Secret,
                        AuthenticationTypes.Secure | AuthenticationTypes.Sealing);

                    // managedBy-Attribut der Gruppe abrufen
                    if (groupEntry.Properties.Contains("managedBy") && groupEntry.Properties["managedBy"].Value != null)
                    {
                        // managedBy holds a distinguished name, which is turned into a second LDAP
                        // path to bind to the owner object.
                        string managedByDn = groupEntry.Properties["managedBy"].Value.ToString();
                        string managedByLdapPath = $"LDAP://{managedByDn}";

                        using (DirectoryEntry managedByEntry = new DirectoryEntry(managedByLdapPath, Credential?.Identification,
                            Credential?.Secret, AuthenticationTypes.Secure | AuthenticationTypes.Sealing))
                        {
                            // Prüfen, ob der ManagedBy-Eintrag eine Gruppe ist
                            if (managedByEntry.SchemaClassName == "group")
                            {
                                // SID von der Gruppe extrahieren
                                byte[] sidBytes = (byte[])managedByEntry.Properties["objectSid"].Value;
                                // objectSid holds the binary SID; SecurityIdentifier converts it,
                                // and Value gives the string form beginning "S-1-".
                                SecurityIdentifier sid = new SecurityIdentifier(sidBytes, 0);

                                // weitere Details der Gruppe extrahieren
                                string displayName = managedByEntry.Properties["displayName"]?.Value?.ToString()
                                    ?? managedByEntry.Properties["name"]?.Value?.ToString();

                                // Neue Instanz von cLiamExchangeSecurityGroup erstellen und zurückgeben
                                return new cLiamExchangeSecurityGroup(
                                    this,
                                    displayName,
                                    sid.Value,
                                    managedByDn,
                                    ExtractObjectGuid(managedByEntry.Properties));
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    cLogManager.LogException(ex);
                }
                finally
                {
                    groupEntry?.Dispose();
                }

                // Reached when managedBy is empty, when it points to a user or other non-group
                // object, or after the inner catch has logged an error.
                return null;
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
