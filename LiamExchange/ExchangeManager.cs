/*
 * Provisions Exchange shared mailboxes and distribution lists, together with the AD security
 * groups that carry their permissions, and reads those permissions back. Each Exchange call opens
 * its own Kerberos WSMan runspace through CreateRunspace, and most calls run their pipeline
 * through InvokePowerShellWithTimeout, so no session is shared between calls. AD work mostly uses
 * LDAP binds and PrincipalContext searches rooted at the configured organizational unit, with the
 * same credential as the Exchange session. The composite create methods first build the role
 * groups with EnsureSecurityGroup and link them with SetManagedBy, then create the Exchange object
 * and grant rights, and finally read GUIDs, SIDs and DNs back. Read methods mostly log a failure
 * and return null, an empty sequence or false, while member and permission changes log and
 * rethrow.
 */
using LORDALIX.Logging;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Net;
using System.Reflection;
using System.Security;
using System.Text;
using System.Threading.Tasks;

namespace LORDALIX.LIAM
{
    /// <summary>
    /// Manages Exchange operations including mailbox creation, group management, and permissions
    /// </summary>
    public class ExchangeManager
    {
        /// <summary>
        /// Supplies the NamingConventions and CustomTags from which group names, descriptions and
        /// scopes are derived. The constructor rejects null, so every group-building method can
        /// dereference it without a check.
        /// </summary>
        private readonly cLiamProviderBase _provider;
        /// <summary>
        /// Endpoint of the Exchange PowerShell session. It is parsed into a Uri only when
        /// CreateRunspace runs, so a null or malformed value fails at the first Exchange call
        /// rather than at construction.
        /// </summary>
        private readonly string _exchangeUri;
        /// <summary>
        /// One credential serves both the Kerberos WSMan session and every LDAP or PrincipalContext
        /// bind made with explicit credentials. Its password is turned into plain text for the
        /// directory APIs.
        /// </summary>
        private readonly PSCredential _credential;
        private readonly string _organizationalUnit;
        /// <summary>
        /// Read only by GetSecurityGroups, where it names the domain for the PrincipalContext.
        /// </summary>
        private readonly string _domain;

        /// <summary>
        /// Applies to each single pipeline invocation and, reused, to the directory search in
        /// GetSecurityGroups. A method that runs three cmdlets can therefore wait up to 3 × 120 s,
        /// plus the time it takes to open the runspace.
        /// </summary>
        private static readonly TimeSpan PowerShellInvokeTimeout = TimeSpan.FromSeconds(120);
        /// <summary>
        /// Bounds only the Open call in CreateRunspace, separately from the per-pipeline limit.
        /// </summary>
        private static readonly TimeSpan RunspaceOpenTimeout = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Invokes the PowerShell pipeline and stops it if it does not finish within the given timeout.
        /// Throws if the pipeline reported errors.
        /// </summary>
        private static PSDataCollection<PSObject> InvokePowerShellWithTimeout(PowerShell ps, TimeSpan timeout, string operationName)
        {
            // Declared outside the try so the finally block can close the wait handle only when
            // BeginInvoke actually returned a result.
            IAsyncResult asyncResult = null;
            try
            {
                asyncResult = ps.BeginInvoke();
                // Blocks the caller for up to the timeout. A false return means the pipeline is
                // still running remotely.
                if (!asyncResult.AsyncWaitHandle.WaitOne(timeout))
                {
                    try
                    {
                        // Stop is asked to end the remote pipeline before the timeout is reported.
                        // A failure of Stop is only logged, so the TimeoutException still
                        // surfaces, and callers map it to their *_TIMEOUT codes.
                        ps.Stop();
                    }
                    catch (Exception ex)
                    {
                        cLogManager.LogException(ex);
                    }

                    throw new TimeoutException(
                        string.Format("PowerShell operation '{0}' timed out after {1:0} seconds.", operationName, timeout.TotalSeconds));
                }

                // EndInvoke returns the output and rethrows a terminating pipeline error as an
                // exception. Non-terminating errors show up only in HadErrors, which is checked
                // next.
                var result = ps.EndInvoke(asyncResult);
                // Turns errors written to the error stream into an InvalidOperationException,
                // whether or not ErrorAction Stop was passed, so any reported error fails the call
                // with up to three messages attached.
                if (ps.HadErrors)
                {
                    var errors = CollectPowerShellErrors(ps);
                    throw new InvalidOperationException(
                        string.IsNullOrWhiteSpace(errors)
                            ? "PowerShell operation '" + operationName + "' failed without detailed error output."
                            : "PowerShell operation '" + operationName + "' failed: " + errors);
                }

                return result;
            }
            finally
            {
                // Closing the wait handle releases it whether the call succeeded, timed out or
                // threw.
                if (asyncResult != null)
                    asyncResult.AsyncWaitHandle.Close();
            }
        }

        /// <summary>
        /// Builds a short diagnostic from the error stream. Each record's exception message is
        /// preferred, blank messages are dropped, and the first three are joined with ' | ', as in
        /// 'A | B | C'. A missing or empty stream yields an empty string, which the caller replaces
        /// with a generic message.
        /// </summary>
        private static string CollectPowerShellErrors(PowerShell ps)
        {
            if (ps?.Streams?.Error == null || ps.Streams.Error.Count <= 0)
                return string.Empty;

            var messages = ps.Streams.Error
                .Select(e => e.Exception?.Message ?? e.ToString())
                .Where(m => !string.IsNullOrWhiteSpace(m))
                .Take(3);
            return string.Join(" | ", messages);
        }

        /// <summary>
        /// Maps a failure of the shared mailbox workflow to the code returned through errorCode.
        /// Only a TimeoutException gives the timeout code; it comes from a runspace open, a
        /// pipeline or the group replication wait.
        /// </summary>
        private static string GetSharedMailboxCreateErrorCode(Exception ex)
        {
            return ex is TimeoutException ? "EXCH_SHAREDMAILBOX_TIMEOUT" : "EXCH_SHAREDMAILBOX_CREATE_FAILED";
        }

        /// <summary>
        /// Same mapping as for shared mailboxes, applied to the distribution list workflow.
        /// </summary>
        private static string GetDistributionGroupCreateErrorCode(Exception ex)
        {
            return ex is TimeoutException ? "EXCH_DISTRIBUTIONGROUP_TIMEOUT" : "EXCH_DISTRIBUTIONGROUP_CREATE_FAILED";
        }

        /// <summary>
        /// Escapes the characters that are special in an LDAP search filter (RFC 4515) as a
        /// backslash plus two hex digits. For example, 'a*b(c)' becomes 'a\2ab\28c\29', so it
        /// matches literally instead of acting as a wildcard or closing the filter early. The
        /// backslash itself is escaped too, so input that already looks escaped stays literal. Null
        /// and empty both come back as an empty string.
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
        {
            if (string.IsNullOrEmpty(value))
                return value ?? string.Empty;

            var sb = new StringBuilder();
            foreach (var c in value)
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
        /// Creates a shared mailbox using Exchange New-Mailbox cmdlet
        /// </summary>
        /// <param name="name">Mailbox name</param>
        /// <param name="alias">Mailbox alias</param>
        /// <returns>A Tuple containing the ObjectGuid and a list of created groups</returns>
        public Tuple<Guid, List<Tuple<string, string, string, string>>> CreateSharedMailboxWithOwnershipGroups(
            string name,
            string alias,
            string displayName = null,
            string primarySmtpAddress = null)
        {
            // Delegates to the overload with out parameters and turns its null result into an
            // exception that carries the code and message, for example
            // '[EXCH_SHAREDMAILBOX_TIMEOUT] PowerShell operation ... timed out after 120 seconds.'
            Tuple<Guid, List<Tuple<string, string, string, string>>> result =
                CreateSharedMailboxWithOwnershipGroups(name, alias, displayName, primarySmtpAddress, out string errorCode, out string errorMessage);

            if (result == null)
                throw new InvalidOperationException("[" + errorCode + "] " + errorMessage);

            return result;
        }

        /// <summary>
        /// Runs the full shared mailbox workflow and never throws. On success, errorCode is 'OK'
        /// and the tuple holds the mailbox objectGUID plus one (role, SID, sAMAccountName, DN)
        /// entry per group found. On any exception it returns null with a mapped code and the
        /// exception message. Steps completed before a failure, such as groups already created, are
        /// not undone by this method.
        /// </summary>
        public Tuple<Guid, List<Tuple<string, string, string, string>>> CreateSharedMailboxWithOwnershipGroups(
            string name,
            string alias,
            string displayName,
            string primarySmtpAddress,
            out string errorCode,
            out string errorMessage)
        {
            // Both outs start empty so the caller never sees stale values. errorCode becomes 'OK'
            // only after every step has succeeded.
            errorCode = string.Empty;
            errorMessage = string.Empty;

            // Collects the results. ObjectGuid stays Guid.Empty if the mailbox user cannot be
            // found in AD afterwards.
            var creationResult = new CreationResult();

            try
            {
                cLogManager.LogEntry(
                    "Start shared mailbox creation: Name='" + name +
                    "', Alias='" + alias +
                    "', DisplayName='" + displayName +
                    "', PrimarySmtpAddress='" + primarySmtpAddress + "'",
                    LogLevels.Info);

                // Rollengruppen anlegen und Managed-By setzen
                var fullAccessGroup = EnsureSecurityGroup(eLiamAccessRoles.ExchangeSMBFullAccess, name);
                // Each EnsureSecurityGroup call returns only after its group is visible to a
                // directory search, which can take up to two minutes per group, so the permission
                // cmdlets below can resolve it. The returned names may carry a _1 or _2 suffix,
                // and they are used from here on instead of anything recomputed from name.
                var sendAsGroup = EnsureSecurityGroup(eLiamAccessRoles.ExchangeSMBSendAs, name);
                var ownerGroup = EnsureSecurityGroup(eLiamAccessRoles.ExchangeSMBOwner, name);
                // Both role groups get the owner group's DN as their AD managedBy, so the owner
                // group must already exist. SetManagedBy throws if either group is not found under
                // the OU.
                SetManagedBy(fullAccessGroup, ownerGroup);
                SetManagedBy(sendAsGroup, ownerGroup);

                cLogManager.LogEntry(
                    "Shared mailbox groups prepared: FullAccess='" + fullAccessGroup +
                    "', SendAs='" + sendAsGroup +
                    "', Owner='" + ownerGroup + "'",
                    LogLevels.Debug);


                // Shared Mailbox anlegen + Berechtigungen zuweisen über PowerShell
                using (var runspace = CreateRunspace())
                using (var ps = PowerShell.Create())
                {
                    // Every command below runs in this one remote session. Commands.Clear between
                    // steps ensures each invocation holds only one cmdlet.
                    ps.Runspace = runspace;
                    ps.AddCommand("New-Mailbox");
                    ps.AddParameter("Name", name);
                    ps.AddParameter("Alias", alias);
                    // Shared is a switch parameter, and passing true is the same as naming it
                    // alone.
                    ps.AddParameter("Shared", true);
                    ps.AddParameter("OrganizationalUnit", _organizationalUnit);
                    // Optional values are sent only when non-empty, so Exchange applies its own
                    // defaults otherwise.
                    if (!string.IsNullOrEmpty(displayName))
                        ps.AddParameter("DisplayName", displayName);
                    if (!string.IsNullOrEmpty(primarySmtpAddress))
                        ps.AddParameter("PrimarySmtpAddress", primarySmtpAddress);

                    // The mailbox must exist before permissions can be added, so a failure or
                    // timeout here skips the remaining steps through the outer catch.
                    InvokePowerShellWithTimeout(ps, PowerShellInvokeTimeout, "New-Mailbox '" + alias + "'");

                    ps.Commands.Clear();
                    // Grants FullAccess to the full-access role group. ErrorAction Stop makes a
                    // rejected grant terminate the pipeline, and EndInvoke then rethrows it.
                    ps.AddCommand("Add-MailboxPermission");
                    ps.AddParameter("Identity", name);
                    ps.AddParameter("User", fullAccessGroup);
                    ps.AddParameter("AccessRights", "FullAccess");
                    ps.AddParameter("InheritanceType", "All");
                    ps.AddParameter("ErrorAction", "Stop");
                    InvokePowerShellWithTimeout(
                        ps,
                        PowerShellInvokeTimeout,
                        "Add-MailboxPermission '" + name + "' -> '" + fullAccessGroup + "'");

                    ps.Commands.Clear();
                    // Send-As is an extended AD right on the mailbox's user object, so it is
                    // granted with Add-ADPermission rather than Add-MailboxPermission.
                    ps.AddCommand("Add-ADPermission");
                    ps.AddParameter("Identity", name);
                    ps.AddParameter("User", sendAsGroup);
                    ps.AddParameter("ExtendedRights", "Send-As");
                    ps.AddParameter("AccessRights", "ExtendedRight");
                    ps.AddParameter("ErrorAction", "Stop");
                    InvokePowerShellWithTimeout(
                        ps,
                        PowerShellInvokeTimeout,
                        "Add-ADPermission Send-As '" + name + "' -> '" + sendAsGroup + "'");
                }


                // This lookup runs after the session is closed and finds the mailbox's AD user by
                // mailNickname, which Exchange fills from the alias. The alias is escaped so
                // characters like '*' cannot widen the match. If nothing is found, the GUID stays
                // Guid.Empty and the method still reports success.
                var updatedEntry = FindAdObject($"(&(objectClass=user)(mailNickname={EscapeLdapFilterValue(alias)}))");

                // ObjectGuid setzen
                if (updatedEntry != null &&
                    updatedEntry.Properties.Contains("objectGUID") &&
                    updatedEntry.Properties["objectGUID"].Count > 0)
                {
                    // objectGUID comes back as its raw 16-byte value. The Guid(byte[]) constructor
                    // turns it into the GUID that AD tools display.
                    var guidBytes = (byte[])updatedEntry.Properties["objectGUID"][0];
                    creationResult.ObjectGuid = new Guid(guidBytes);
                }

                // groupRoles and groupNames are parallel arrays: index i pairs a role name with
                // the group that EnsureSecurityGroup actually created for that role.
                var groupRoles = new[] {
                    eLiamAccessRoles.ExchangeSMBFullAccess.ToString(),
                    eLiamAccessRoles.ExchangeSMBSendAs.ToString(),
                    eLiamAccessRoles.ExchangeSMBOwner.ToString()
                };
                var groupNames = new[] { fullAccessGroup, sendAsGroup, ownerGroup };

                for (int i = 0; i < groupRoles.Length; i++)
                {
                    // Each group is read back by its escaped sAMAccountName to get its SID and DN.
                    // A group that is not found, or has no objectSid, is skipped, so the list can
                    // hold fewer than three entries without failing the call.
                    var groupEntry = FindAdObject($"(&(objectCategory=group)(sAMAccountName={EscapeLdapFilterValue(groupNames[i])}))");
                    if (groupEntry != null &&
                        groupEntry.Properties.Contains("objectSid") &&
                        groupEntry.Properties["objectSid"].Count > 0)
                    {
                        var sidBytes = (byte[])groupEntry.Properties["objectSid"][0];
                        // Converts the binary objectSid to its string form, such as 'S-1-5-21-…',
                        // which becomes the second tuple item.
                        var sid = new System.Security.Principal.SecurityIdentifier(sidBytes, 0).Value;
                        var dn = groupEntry.Properties["distinguishedName"][0].ToString();
                        // The tuple order is (role name, SID string, sAMAccountName, DN). The
                        // distribution list workflow uses the same order.
                        creationResult.Groups.Add(Tuple.Create(groupRoles[i], sid, groupNames[i], dn));
                    }
                }
                errorCode = "OK";

                cLogManager.LogEntry(
                    string.Format(
                        "Shared mailbox created successfully: Name='{0}', Alias='{1}', ObjectGuid='{2}', GroupCount='{3}'",
                        name,
                        alias,
                        creationResult.ObjectGuid,
                        creationResult.Groups.Count),
                    LogLevels.Info);

                return Tuple.Create(creationResult.ObjectGuid, creationResult.Groups);
            }
            catch (Exception ex)
            {
                // Any exception from group creation, managedBy, the runspace, a cmdlet or the AD
                // lookups ends up here. Only a TimeoutException yields the timeout code.
                errorCode = GetSharedMailboxCreateErrorCode(ex);
                errorMessage = ex.Message;
                cLogManager.LogEntry(
                    "Shared mailbox creation failed [" + errorCode + "] " + errorMessage,
                    LogLevels.Error);
                cLogManager.LogException(ex);
                return null;
            }
        }

        /// <summary>
        /// Creates a distribution group using Exchange New-DistributionGroup cmdlet
        /// </summary>
        /// <param name="name">Group name</param>
        /// <param name="alias">Group alias</param>
        /// <returns>A Tuple containing the ObjectGuid and a list of created groups</returns>
        public Tuple<Guid, List<Tuple<string, string, string, string>>> CreateDistributionGroupWithOwnershipGroups(
            string name,
            string alias,
            string displayName = null,
            string primarySmtpAddress = null)
        {
            // Same wrapper pattern as for shared mailboxes: a null result from the detailed
            // overload becomes an InvalidOperationException whose message starts with the
            // bracketed error code.
            Tuple<Guid, List<Tuple<string, string, string, string>>> result =
                CreateDistributionGroupWithOwnershipGroups(name, alias, displayName, primarySmtpAddress, out string errorCode, out string errorMessage);

            if (result == null)
                throw new InvalidOperationException("[" + errorCode + "] " + errorMessage);

            return result;
        }

        /// <summary>
        /// Distribution list counterpart of the shared mailbox workflow, with two role groups. The
        /// member group is added as a member of the list, and the owner group becomes the manager
        /// of both the list and the member group. The method never throws; null plus a code and
        /// message signals failure.
        /// </summary>
        public Tuple<Guid, List<Tuple<string, string, string, string>>> CreateDistributionGroupWithOwnershipGroups(
            string name,
            string alias,
            string displayName,
            string primarySmtpAddress,
            out string errorCode,
            out string errorMessage)
        {
            errorCode = string.Empty;
            errorMessage = string.Empty;

            var creationResult = new CreationResult();

            try
            {
                cLogManager.LogEntry(
                    "Start distribution group creation: Name='" + name +
                    "', Alias='" + alias +
                    "', DisplayName='" + displayName +
                    "', PrimarySmtpAddress='" + primarySmtpAddress + "'",
                    LogLevels.Info);

                // 1) Rollengruppen anlegen und ManagedBy setzen
                var memberGroup = EnsureSecurityGroup(eLiamAccessRoles.ExchangeMLMember, name);
                // The owner group is created second. SetManagedBy below needs both groups to exist
                // and be findable under the OU.
                var ownerGroup  = EnsureSecurityGroup(eLiamAccessRoles.ExchangeMLOwner,  name);
                // Only the member group gets an AD managedBy here. The list's own ManagedBy is set
                // later through Set-DistributionGroup.
                SetManagedBy(memberGroup, ownerGroup);

                cLogManager.LogEntry(
                    "Distribution group permission groups prepared: Member='" + memberGroup + "', Owner='" + ownerGroup + "'",
                    LogLevels.Debug);

                // 2) Exchange-DL via PowerShell anlegen
                using (var rs = CreateRunspace())
                using (var ps = PowerShell.Create())
                {
                    ps.Runspace = rs;

                    // DisplayName and PrimarySmtpAddress are left out when empty, so Exchange
                    // applies its defaults.
                    ps.AddCommand("New-DistributionGroup");
                    ps.AddParameter("Name",              name);
                    ps.AddParameter("Alias",             alias);
                    ps.AddParameter("OrganizationalUnit", _organizationalUnit);

                    if (!string.IsNullOrEmpty(displayName))
                        ps.AddParameter("DisplayName", displayName);
                    if (!string.IsNullOrEmpty(primarySmtpAddress))
                        ps.AddParameter("PrimarySmtpAddress", primarySmtpAddress);

                    InvokePowerShellWithTimeout(ps, PowerShellInvokeTimeout, "New-DistributionGroup '" + alias + "'");

                    // The GUID is taken from Exchange's own view of the new list rather than from
                    // an LDAP search. FirstOrDefault yields null when the cmdlet returns nothing.
                    ps.Commands.Clear();
                    ps.AddCommand("Get-DistributionGroup")
                      .AddParameter("Identity", name);
                    var dgResult = InvokePowerShellWithTimeout(ps, PowerShellInvokeTimeout, "Get-DistributionGroup '" + name + "'").FirstOrDefault();

                    // Properties[...] returns null for an absent property, so a missing result or
                    // a missing Guid leaves ObjectGuid at Guid.Empty instead of throwing.
                    if (dgResult?.Properties["Guid"] != null)
                    {
                        var guidValue = dgResult.Properties["Guid"].Value;

                        // Both a Guid value and a parsable string are accepted. A string that does
                        // not parse, or any other type, also leaves Guid.Empty.
                        if (guidValue is Guid guid)
                        {
                            creationResult.ObjectGuid = guid;
                        }
                        else if (guidValue is string guidString &&
                                 Guid.TryParse(guidString, out var parsedGuid))
                        {
                            creationResult.ObjectGuid = parsedGuid;
                        }
                    }

                    ps.Commands.Clear();
                    // Adds the member group to the list. With ErrorAction Stop, a rejected add
                    // ends the workflow through the outer catch.
                    ps.AddCommand("Add-DistributionGroupMember")
                      .AddParameter("Identity", name)
                      .AddParameter("Member",   memberGroup)
                      .AddParameter("ErrorAction", "Stop");
                    InvokePowerShellWithTimeout(
                        ps,
                        PowerShellInvokeTimeout,
                        "Add-DistributionGroupMember '" + name + "' -> '" + memberGroup + "'");

                    ps.Commands.Clear();
                    // Sets the list's Exchange ManagedBy to the owner group. This runs last, so a
                    // failure here leaves an existing list that already contains the member group.
                    ps.AddCommand("Set-DistributionGroup")
                      .AddParameter("Identity", name)
                      .AddParameter("ManagedBy", ownerGroup)
                      .AddParameter("ErrorAction", "Stop");
                    InvokePowerShellWithTimeout(
                        ps,
                        PowerShellInvokeTimeout,
                        "Set-DistributionGroup ManagedBy '" + name + "' -> '" + ownerGroup + "'");
                }

                // 3) SID & Co. für die Gruppen einsammeln
                var groupRoles = new[]
                {
                    eLiamAccessRoles.ExchangeMLMember.ToString(),
                    eLiamAccessRoles.ExchangeMLOwner.ToString()
                };
                // Parallel to groupRoles: index 0 is the member group and index 1 is the owner
                // group.
                var groupNames = new[] { memberGroup, ownerGroup };

                for (int i = 0; i < groupRoles.Length; i++)
                {
                    // Same read-back as in the mailbox workflow. The list itself is not looked up
                    // in AD, because its GUID came from Get-DistributionGroup.
                    var groupEntry = FindAdObject($"(&(objectCategory=group)(sAMAccountName={EscapeLdapFilterValue(groupNames[i])}))");
                    if (groupEntry != null &&
                        groupEntry.Properties.Contains("objectSid") &&
                        groupEntry.Properties["objectSid"].Count > 0)
                    {
                        var sidBytes = (byte[])groupEntry.Properties["objectSid"][0];
                        var sid = new System.Security.Principal.SecurityIdentifier(sidBytes, 0).Value;
                        var dn = groupEntry.Properties["distinguishedName"][0].ToString();

                        creationResult.Groups.Add(
                            Tuple.Create(groupRoles[i], sid, groupNames[i], dn));
                    }
                }

                // 'OK' is set only after every cmdlet has succeeded. A missing GUID or a missing
                // group entry does not change it.
                errorCode = "OK";

                cLogManager.LogEntry(
                    string.Format(
                        "Distribution group created successfully: Name='{0}', Alias='{1}', ObjectGuid='{2}', GroupCount='{3}'",
                        name,
                        alias,
                        creationResult.ObjectGuid,
                        creationResult.Groups.Count),
                    LogLevels.Info);

                return Tuple.Create(creationResult.ObjectGuid, creationResult.Groups);
            }
            catch (Exception ex)
            {
                errorCode = GetDistributionGroupCreateErrorCode(ex);
                errorMessage = ex.Message;
                cLogManager.LogEntry(
                    "Distribution group creation failed [" + errorCode + "] " + errorMessage,
                    LogLevels.Error);
                cLogManager.LogException(ex);
                return null;
            }
        }





        // Methode zum Setzen des ManagedBy-Attributs
        private void SetDistributionGroupManagedBy(string groupName, string managerGroup)
        {
            // Opens its own session and runs the cmdlet with SilentlyContinue through a direct
            // Invoke, with no timeout. Errors are not thrown here and the output is not read.
            using (var runspace = CreateRunspace())
            using (var ps       = PowerShell.Create())
            {
                ps.Runspace = runspace;
                ps.AddCommand("Set-DistributionGroup")
                  .AddParameter("Identity",  groupName)
                  .AddParameter("ManagedBy", managerGroup)
                  .AddParameter("ErrorAction","SilentlyContinue");
                ps.Invoke();
            }
        }

        /// <summary>
        /// Copies the SecureString into an unmanaged BSTR and reads it into a managed string. The
        /// BSTR is zeroed and freed in finally, even if reading throws. Null gives an empty string.
        /// </summary>
        private static string SecureStringToString(SecureString secureString)
        {
            if (secureString == null) return string.Empty;
            IntPtr strPtr = System.Runtime.InteropServices.Marshal.SecureStringToBSTR(secureString);
            try
            {
                return System.Runtime.InteropServices.Marshal.PtrToStringBSTR(strPtr) ?? string.Empty;
            }
            finally
            {
                System.Runtime.InteropServices.Marshal.ZeroFreeBSTR(strPtr);
            }
        }

        /// <summary>
        /// Initializes a new instance of the ExchangeManager class
        /// </summary>
        /// <param name="provider">LIAM provider instance</param>
        /// <param name="exchangeUri">Exchange server URI</param>
        /// <param name="credential">Credentials for Exchange connection</param>
        /// <param name="organizationalUnit">Target organizational unit</param>
        public ExchangeManager(cLiamProviderBase provider, string exchangeUri, PSCredential credential, string domain, string organizationalUnit)
        {
            // Only the provider is validated. The other arguments are stored as given and fail
            // later, when a runspace or directory bind first uses them.
            _provider = provider ?? throw new ArgumentNullException(nameof(provider));
            _exchangeUri = exchangeUri;
            _credential = credential;
            _domain = domain;
            _organizationalUnit = organizationalUnit;
        }

        /// <summary>
        /// Creates a new PowerShell Runspace for Exchange management
        /// </summary>
        /// <returns>Configured Runspace instance</returns>
        private Runspace CreateRunspace()
        {
            cLogManager.LogMethodBegin(MethodBase.GetCurrentMethod());
            try
            {
                // The shell URI selects the Exchange PowerShell endpoint. Authentication is fixed
                // to Kerberos with the stored credential.
                var connectionInfo = new WSManConnectionInfo(
                    new Uri(_exchangeUri),
                    "http://schemas.microsoft.com/powershell/Microsoft.Exchange",
                    _credential)
                {
                    AuthenticationMechanism = AuthenticationMechanism.Kerberos
                };

                // Creating the runspace does not connect yet; the connection happens in Open
                // below.
                var runspace = RunspaceFactory.CreateRunspace(connectionInfo);
                cLogManager.LogEntry(
                    string.Format("Opening Exchange runspace (timeout: {0:0}s) for endpoint '{1}'",
                        RunspaceOpenTimeout.TotalSeconds,
                        _exchangeUri),
                    LogLevels.Debug);

                // Open runs on a thread-pool task so the wait below can give up after
                // RunspaceOpenTimeout.
                var openTask = Task.Run(() => runspace.Open());
                if (!openTask.Wait(RunspaceOpenTimeout))
                {
                    try
                    {
                        // On timeout, the runspace is disposed here because it is never returned.
                        // The TimeoutException thrown next is logged by the catch block and
                        // rethrown to the caller.
                        runspace.Dispose();
                    }
                    catch (Exception ex)
                    {
                        cLogManager.LogException(ex);
                    }

                    throw new TimeoutException(
                        string.Format("Timeout while opening Exchange runspace after {0:0} seconds.", RunspaceOpenTimeout.TotalSeconds));
                }

                // Rethrow open-exceptions from background task, if any, once the runspace the
                // caller never receives is disposed
                if (openTask.IsFaulted) runspace.Dispose();
                // GetAwaiter().GetResult() rethrows the original open exception rather than an
                // AggregateException, so callers see the remoting error itself.
                openTask.GetAwaiter().GetResult();

                cLogManager.LogEntry(
                    "Exchange runspace opened successfully",
                    LogLevels.Debug);

                // The caller owns the returned open runspace and must dispose it; every method
                // here does so with a using block.
                return runspace;
            }
            catch (Exception ex)
            {
                cLogManager.LogException(ex);
                // Each failure is logged and rethrown unchanged, so callers' catch blocks still
                // see a TimeoutException and can map it to a code.
                throw;
            }
            finally
            {
                cLogManager.LogMethodEnd(MethodBase.GetCurrentMethod());
            }
        }

        /// <summary>
        /// Fills the "{{ADGroupPrefix}}", "{{NAME}}", "{{_LOOP}}" and "{{GROUPTYPEPOSTFIX}}" tokens of a
        /// naming convention's template; a missing prefix or postfix becomes an empty string.
        /// </summary>
        private static string FillNamingTemplate(string template, string prefix, string name, string loopSuffix, string groupTypePostfix)
        {
            // Tokens are replaced in this order. A null name or loop suffix removes its token,
            // because string.Replace treats a null replacement as empty; a null template throws.
            // Example: template '{{ADGroupPrefix}}{{NAME}}{{_LOOP}}{{GROUPTYPEPOSTFIX}}' with
            // prefix 'P_', name 'Sales', loop '_1' and postfix '_X' gives 'P_Sales_1_X'.
            return template
                .Replace("{{ADGroupPrefix}}", prefix ?? string.Empty)
                .Replace("{{NAME}}", name)
                .Replace("{{_LOOP}}", loopSuffix)
                .Replace("{{GROUPTYPEPOSTFIX}}", groupTypePostfix ?? string.Empty);
        }

        /// <summary>
        /// Erzeugt (falls nötig) eine AD-Sicherheitsgruppe und gibt den Namen zurück.
        /// Falls bereits eine Gruppe mit demselben Namen und Rolle existiert, wird ein "_1", "_2"-Index angehängt.
        /// </summary>
        private string EnsureSecurityGroup(eLiamAccessRoles accessRole, string baseName)
        {
            // 1) Namenskonvention finden
            var namingConvention = _provider.NamingConventions
                .FirstOrDefault(nc => nc.AccessRole == accessRole);
            // A role without a naming convention stops group creation for that role before
            // anything is written to AD.
            if (namingConvention == null)
                throw new InvalidOperationException(
                    $"Keine Namenskonvention für Rolle '{accessRole}' gefunden.");

            // TryGetValue leaves prefix null when the tag is missing, and FillNamingTemplate turns
            // that into an empty string.
            _provider.CustomTags.TryGetValue("ADGroupPrefix", out var prefix);

            // The postfix tag is keyed by the role's enum name, such as 'ExchangeSMBSendAs', so
            // each role can have its own suffix.
            _provider.CustomTags.TryGetValue(accessRole.ToString(), out var groupTypePostfix);

            // 2) Eindeutigen Gruppennamen in bis zu 50 Schritten bilden
            const int maxAttempts = 50;
            string finalGroupName = null;
            string finalDescription = null;

            // attempt runs from 0 to 50 inclusive, giving up to 51 candidate names: first without
            // a suffix, then '_1' through '_50'. If 'P_Sales_X' is taken, the next candidate is
            // 'P_Sales_1_X'. The description is rebuilt with the same suffix so it matches the
            // name.
            for (int attempt = 0; attempt <= maxAttempts; attempt++)
            {
                // {{_LOOP}} leer beim ersten Versuch, sonst _1, _2, …
                string loopSuffix = attempt > 0 ? $"_{attempt}" : string.Empty;

                // Gruppenname nur mit NAME
                finalGroupName = FillNamingTemplate(namingConvention.NamingTemplate, prefix, baseName, loopSuffix, groupTypePostfix);

                // Beschreibung aus DescriptionTemplate:
                finalDescription = FillNamingTemplate(namingConvention.DescriptionTemplate, prefix, baseName, loopSuffix, groupTypePostfix);

                // Prüfen, ob es schon eine Gruppe mit diesem Namen gibt
                bool exists = GetSecurityGroups(finalGroupName)
                    .Any(g => string.Equals(
                        g.Properties["sAMAccountName"]?.Value?.ToString(),
                        finalGroupName,
                        StringComparison.OrdinalIgnoreCase));

                // Breaking here keeps finalGroupName and finalDescription at the first free
                // candidate. Existence is decided by a GetSecurityGroups search under the OU; a
                // failed or timed-out search returns an empty list and so counts as free.
                if (!exists)
                {
                    // Dieser Name ist frei → wir brechen die Schleife ab
                    break;
                }

                // Reached only when the '_50' candidate is also taken, so at most 51 names are
                // tried before giving up.
                if (attempt == maxAttempts)
                    throw new InvalidOperationException(
                        $"Konnte nach {maxAttempts} Versuchen keinen eindeutigen Gruppennamen für '{baseName}' erzeugen.");
            }

            // 3) GroupScope-Flag bestimmen (int statt Enum)
            int groupScopeFlag;
            // These values are the AD groupType scope bits: 0x2 global, 0x4 domain local, 0x8
            // universal.
            switch (namingConvention.Scope)
            {
                case eLiamAccessRoleScopes.Global:
                    groupScopeFlag = 0x00000002;
                    break;
                case eLiamAccessRoleScopes.Universal:
                    groupScopeFlag = 0x00000008;
                    break;
                case eLiamAccessRoleScopes.DomainLocal:
                    groupScopeFlag = 0x00000004;
                    break;
                // An unknown or new scope value falls back to domain local (0x4), the same as
                // DomainLocal.
                default:
                    groupScopeFlag = 0x00000004;
                    break;
            }

            // 4) Sicherheitsgruppe mit SecurityEnabled-Flag anlegen
            var securityEnabledFlag = unchecked((int)0x80000000) | groupScopeFlag;
            var ouPath     = "LDAP://" + _organizationalUnit;
            // NetworkCredential converts the SecureString password to plain text, the form
            // DirectoryEntry needs for an explicit bind.
            var plainPwd   = new NetworkCredential(string.Empty, _credential.Password).Password;
            using (var parentEntry = new DirectoryEntry(
                       ouPath,
                       _credential.UserName,
                       plainPwd,
                       AuthenticationTypes.Secure))
            {
                // CN, sAMAccountName and displayName all receive the same generated name.
                var newGroupEntry = parentEntry.Children.Add($"CN={finalGroupName}", "group");
                newGroupEntry.Properties["sAMAccountName"].Value = finalGroupName;
                newGroupEntry.Properties["displayName"].Value    = finalGroupName;
                newGroupEntry.Properties["groupType"].Value      = securityEnabledFlag;
                // Skipped when the description template yields an empty string, which leaves the
                // attribute unset.
                if (!string.IsNullOrEmpty(finalDescription))
                {
                    newGroupEntry.Properties["description"].Value = finalDescription;
                }
                // CommitChanges creates the object in AD. If a group with the same name appeared
                // after the uniqueness check, this call throws.
                newGroupEntry.CommitChanges();
            }

            // 5) Auf Replikation warten
            if (!WaitForGroupReplication(finalGroupName, TimeSpan.FromMinutes(2)))
            {
                // The wait polls every 5 s for up to two minutes, so later searches, managedBy
                // updates and Exchange cmdlets can see the group. Its TimeoutException maps to the
                // *_TIMEOUT codes in the composite workflows.
                throw new TimeoutException(
                    $"Die AD-Gruppe '{finalGroupName}' konnte innerhalb von 2 Minuten nicht repliziert werden.");
            }

            // Returns the name, possibly with a suffix. Callers must use this value rather than
            // recompute it from the template.
            return finalGroupName;
        }

        /// <summary>
        /// Pollt in einer Schleife (max. timeout), bis die AD-Gruppe <paramref name="groupName"/>
        /// per GetSecurityGroups gefunden werden kann oder der Timeout abläuft.
        /// </summary>
        private bool WaitForGroupReplication(string groupName, TimeSpan timeout)
        {
            // Elapsed time is checked only before each poll. With instant searches, the group is
            // looked for at 0, 5, …, 115 s, 24 times in all. A slow search, bounded at 120 s each,
            // can push the total well past the timeout.
            var stopwatch = Stopwatch.StartNew();
            var pollInterval = TimeSpan.FromSeconds(5);

            while (stopwatch.Elapsed < timeout)
            {
                // Uses the same case-insensitive name match as the uniqueness check in
                // EnsureSecurityGroup. A failed search yields an empty list and counts as not yet
                // replicated, so polling just continues.
                bool found = GetSecurityGroups(groupName)
                    .Any(g => string.Equals(
                        g.Properties["sAMAccountName"]?.Value?.ToString(),
                        groupName,
                        StringComparison.OrdinalIgnoreCase));

                if (found)
                    return true;

                // 5 Sekunden warten und nochmal prüfen
                System.Threading.Thread.Sleep(pollInterval);
            }

            // Nach Ablauf des Timeouts noch nicht gefunden → false
            return false;
        }

        /// <summary>
        /// Setzt das AD-Attribut "managedBy" der Gruppe <paramref name="groupName"/> 
        /// auf die DN der Gruppe <paramref name="managerGroup"/>.
        /// </summary>
        private void SetManagedBy(string groupName, string managerGroup)
        {
            // 1) LDAP-Pfad auf das konfigurierte OU setzen
            var ouPath = "LDAP://" + _organizationalUnit;
            
            // Unlike EnsureSecurityGroup, this bind converts the password with
            // SecureStringToString, which zeroes its unmanaged copy afterwards.
            var plainPwd = SecureStringToString(_credential.Password);

            using (var parentEntry = new DirectoryEntry(
                ouPath,
                _credential.UserName,
                plainPwd,
                AuthenticationTypes.Secure))
            using (var searcher = new DirectorySearcher(parentEntry))
            {
                // 2) Gruppe "groupName" finden
                searcher.Filter = "(&(objectClass=group)(sAMAccountName=" + EscapeLdapFilterValue(groupName) + "))";
                // Both groups are searched only below the configured OU. Either one missing throws
                // InvalidOperationException, which the composite workflows catch and report as a
                // creation failure.
                var groupResult = searcher.FindOne();
                if (groupResult == null)
                    throw new InvalidOperationException(
                        $"Gruppe '{groupName}' nicht gefunden in {ouPath}");
                // A bound DirectoryEntry is needed because a SearchResult is read-only and cannot
                // be written back.
                var groupEntry = groupResult.GetDirectoryEntry();

                // 3) Manager-Gruppe "managerGroup" finden
                using (var managerSearcher = new DirectorySearcher(parentEntry))
                {
                    managerSearcher.Filter = "(&(objectClass=group)(sAMAccountName=" + EscapeLdapFilterValue(managerGroup) + "))";
                    var mgrResult = managerSearcher.FindOne();
                    if (mgrResult == null)
                        throw new InvalidOperationException(
                            $"Manager-Gruppe '{managerGroup}' nicht gefunden in {ouPath}");

                    // 4) Distinguished Name der Manager-Gruppe abfragen
                    var dn = mgrResult.GetDirectoryEntry().Properties["distinguishedName"].Value.ToString();

                    // 5) ManagedBy-Attribut setzen
                    groupEntry.Properties["managedBy"].Value = dn;
                    // managedBy stores a DN rather than a name, which is why the manager group's
                    // distinguishedName is read first.
                    groupEntry.CommitChanges();
                }
            }
        }

        /// <summary>
        /// Sucht in unserem OU nach einem AD-Objekt, das dem übergebenen LDAP-Filter entspricht.
        /// </summary>
        private DirectoryEntry FindAdObject(string ldapFilter)
        {
            // Binds to the OU with the stored credential and returns the first match of the filter
            // anywhere below it, or null. Callers must escape values inside the filter themselves,
            // as both creation workflows do with EscapeLdapFilterValue.
            using (var parentEntry = new DirectoryEntry(
                "LDAP://" + _organizationalUnit,
                _credential.UserName,
                SecureStringToString(_credential.Password),
                AuthenticationTypes.Secure))
            using (var searcher = new DirectorySearcher(parentEntry))
            {
                searcher.Filter = ldapFilter;
                // PropertiesToLoad narrows only the search result. The returned DirectoryEntry is
                // a fresh bind, so callers also read attributes such as distinguishedName from it.
                searcher.PropertiesToLoad.Add("objectGUID");
                searcher.PropertiesToLoad.Add("objectSid");
                searcher.PropertiesToLoad.Add("cn");
                searcher.PropertiesToLoad.Add("sAMAccountName");

                var result = searcher.FindOne();
                if (result != null)
                    return result.GetDirectoryEntry();

                return null;
            }
        }

        /// <summary>
        /// Creates a distribution group using Exchange New-DistributionGroup cmdlet
        /// </summary>
        /// <param name="name">Group name</param>
        /// <param name="alias">Group alias</param>
        /// <param name="initialMembers">Optional list of initial group members</param>
        public void CreateDistributionGroup(
            string name,
            string alias,
            List<string> initialMembers = null)
        {
            // Creates a plain list without role groups, GUID read-back or error codes. Unlike the
            // composite methods, every failure is logged and rethrown.
            cLogManager.LogMethodBegin(MethodBase.GetCurrentMethod());

            try
            {
                using (var runspace = CreateRunspace())
                using (var powerShell = PowerShell.Create())
                {
                    powerShell.Runspace = runspace;

                    // Create distribution group
                    powerShell.AddCommand("New-DistributionGroup")
                             .AddParameter("Name", name)
                             .AddParameter("Alias", alias)
                             .AddParameter("OrganizationalUnit", _organizationalUnit);

                    InvokePowerShellWithTimeout(powerShell, PowerShellInvokeTimeout, "New-DistributionGroup '" + name + "'");

                    // Add initial members if specified
                    if (initialMembers != null)
                    {
                        // Members are added one cmdlet at a time in the same session. If one add
                        // fails, the loop stops and the list keeps the members added so far.
                        foreach (var member in initialMembers)
                        {
                            powerShell.Commands.Clear();
                            powerShell.AddCommand("Add-DistributionGroupMember")
                                     .AddParameter("Identity", name)
                                     .AddParameter("Member", member);
                            InvokePowerShellWithTimeout(powerShell, PowerShellInvokeTimeout, "Add-DistributionGroupMember '" + name + "'");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                cLogManager.LogException(ex);
                throw;
            }
            finally
            {
                cLogManager.LogMethodEnd(MethodBase.GetCurrentMethod());
            }
        }

        /// <summary>
        /// Creates a security group using naming convention for Outlook Liam
        /// </summary>
        /// <param name="accessRole">Access role whose naming convention is used</param>
        /// <param name="baseName">Base name for the group</param>
        /// <param name="baseDescription">Base description for the group</param>
        /// <returns>True if successful, false otherwise</returns>
        public bool CreateSecurityGroup(eLiamAccessRoles accessRole, string baseName, string baseDescription = "")
        {
            // Builds a single group from the role's naming convention, without the uniqueness loop
            // or replication wait of EnsureSecurityGroup. Any failure, including a name that
            // already exists, is logged and reported as false instead of thrown.
            var method = MethodBase.GetCurrentMethod();
            cLogManager.LogMethodBegin(method);

            try
            {
                // 1. Lookup the convention by AccessRole
                var namingConvention = _provider.NamingConventions.FirstOrDefault(nc => nc.AccessRole == accessRole);

                if (namingConvention == null)
                    throw new InvalidOperationException($"No naming convention found for role '{accessRole}'");

                // 2. Build group & description from the templates
                _provider.CustomTags.TryGetValue("ADGroupPrefix", out var prefix);
                _provider.CustomTags.TryGetValue(accessRole.ToString(), out var groupTypePostfix);
                // {{_LOOP}} is filled with an empty string, so only the template's first candidate
                // name is ever tried.
                var groupName = FillNamingTemplate(namingConvention.NamingTemplate, prefix, baseName, string.Empty, groupTypePostfix);

                // The description template gets baseDescription in place of {{NAME}}. For example,
                // a template '{{NAME}} members' with baseDescription 'Sales team' gives 'Sales
                // team members'.
                var description = FillNamingTemplate(namingConvention.DescriptionTemplate, prefix, baseDescription, string.Empty, groupTypePostfix);

                // 3. Determine the group scope flag from the convention
                int groupScopeFlag;
                // Same scope-to-flag mapping as in EnsureSecurityGroup, including the domain-local
                // default.
                switch (namingConvention.Scope)
                {
                    case eLiamAccessRoleScopes.Global:
                        groupScopeFlag = 0x00000002;
                        break;
                    case eLiamAccessRoleScopes.Universal:
                        groupScopeFlag = 0x00000008;
                        break;
                    case eLiamAccessRoleScopes.DomainLocal:
                        groupScopeFlag = 0x00000004;
                        break;
                    default:
                        groupScopeFlag = 0x00000004;  
                        break;
                }

                // 4. Create the group in AD
                var securityEnabledFlag = unchecked((int)0x80000000) | groupScopeFlag;
                var ouPath     = "LDAP://" + _organizationalUnit;
                var plainPwd   = new NetworkCredential(string.Empty, _credential.Password).Password;
                using (var parentEntry = new DirectoryEntry(
                           ouPath,
                           _credential.UserName,
                           plainPwd,
                           AuthenticationTypes.Secure))
                {
                    var newGroupEntry = parentEntry.Children.Add($"CN={groupName}", "group");
                    newGroupEntry.Properties["sAMAccountName"].Value = groupName;
                    newGroupEntry.Properties["displayName"].Value    = groupName;
                    newGroupEntry.Properties["groupType"].Value      = securityEnabledFlag;
                    newGroupEntry.Properties["description"].Value    = description;
                    newGroupEntry.CommitChanges();
                }

                // True means CommitChanges returned. Nothing here waits for the group to become
                // searchable.
                return true;
            }
            catch (Exception ex)
            {
                cLogManager.LogException(ex);
                return false;
            }
            finally
            {
                cLogManager.LogMethodEnd(method);
            }
        }

        /// <summary>
        /// Retrieves all shared mailboxes
        /// </summary>
        /// <param name="filter">Optional filter string</param>
        /// <returns>Collection of PSObjects representing shared mailboxes</returns>
        public IEnumerable<PSObject> GetSharedMailboxes(string filter = null)
        {
            // Discards the codes and replaces a failure's null with an empty sequence, so callers
            // of this overload cannot tell 'no mailboxes' from 'query failed'.
            IEnumerable<PSObject> result = GetSharedMailboxes(filter, out string _, out string _);
            return result ?? Enumerable.Empty<PSObject>();
        }

        /// <summary>
        /// Lists shared mailboxes, optionally narrowed by an Exchange OPATH -Filter string that is
        /// passed through unchanged. On failure it returns null with a *_TIMEOUT or *_FAILED code;
        /// on success it returns the output with errorCode 'OK'.
        /// </summary>
        public IEnumerable<PSObject> GetSharedMailboxes(string filter, out string errorCode, out string errorMessage)
        {
            cLogManager.LogMethodBegin(MethodBase.GetCurrentMethod());
            errorCode = "OK";
            errorMessage = string.Empty;

            try
            {
                using (var runspace = CreateRunspace())
                using (var powerShell = PowerShell.Create())
                {
                    powerShell.Runspace = runspace;
                    powerShell.AddCommand("Get-Mailbox")
                              .AddParameter("RecipientTypeDetails", "SharedMailbox");

                    if (!string.IsNullOrEmpty(filter))
                    {
                        powerShell.AddParameter("Filter", filter);
                    }

                    // The collection is complete when returned, so disposing the runspace
                    // afterwards does not affect it.
                    return InvokePowerShellWithTimeout(powerShell, PowerShellInvokeTimeout, "Get-Mailbox SharedMailbox filter='" + (filter ?? string.Empty) + "'");
                }
            }
            catch (TimeoutException tex)
            {
                // TimeoutException is caught before the general case so that runspace and pipeline
                // timeouts get their own code.
                cLogManager.LogException(tex);
                errorCode = "EXCH_GET_SHAREDMAILBOXES_TIMEOUT";
                errorMessage = tex.Message;
                return null;
            }
            catch (Exception ex)
            {
                cLogManager.LogException(ex);
                errorCode = "EXCH_GET_SHAREDMAILBOXES_FAILED";
                errorMessage = ex.Message;
                return null;
            }
            finally
            {
                cLogManager.LogMethodEnd(MethodBase.GetCurrentMethod());
            }
        }

        /// <summary>
        /// Looks up one shared mailbox by any identity Exchange accepts, not only an SMTP address,
        /// and returns the first result or null. An unknown identity makes Get-Mailbox write an
        /// error, which becomes an exception that is logged here, so null covers both 'not found'
        /// and other failures.
        /// </summary>
        public PSObject GetSharedMailboxByAddress(string primarySmtpAddress)
        {
            cLogManager.LogMethodBegin(MethodBase.GetCurrentMethod());
            try
            {
                using (var runspace = CreateRunspace())
                using (var powerShell = PowerShell.Create())
                {
                    powerShell.Runspace = runspace;
                    powerShell.AddCommand("Get-Mailbox")
                              .AddParameter("RecipientTypeDetails", "SharedMailbox")
                              .AddParameter("Identity", primarySmtpAddress);

                    var results = InvokePowerShellWithTimeout(powerShell, PowerShellInvokeTimeout, "Get-Mailbox SharedMailbox address='" + primarySmtpAddress + "'");
                    return results.Count > 0 ? results[0] : null;
                }
            }
            catch (Exception ex)
            {
                cLogManager.LogException(ex);
                return null;
            }
            finally
            {
                cLogManager.LogMethodEnd(MethodBase.GetCurrentMethod());
            }
        }

        /// <summary>
        /// Retrieves all distribution groups
        /// </summary>
        /// <param name="filter">Optional filter string</param>
        /// <returns>Collection of PSObjects representing distribution groups</returns>
        public IEnumerable<PSObject> GetDistributionGroups(string filter = null)
        {
            // Same wrapper behaviour as GetSharedMailboxes: the codes are dropped and a failure
            // becomes an empty sequence.
            IEnumerable<PSObject> result = GetDistributionGroups(filter, out string _, out string _);
            return result ?? Enumerable.Empty<PSObject>();
        }

        /// <summary>
        /// Lists all distribution groups, with an optional -Filter passed through unchanged.
        /// Failure returns null with a code; success returns the output with 'OK'.
        /// </summary>
        public IEnumerable<PSObject> GetDistributionGroups(string filter, out string errorCode, out string errorMessage)
        {
            cLogManager.LogMethodBegin(MethodBase.GetCurrentMethod());
            errorCode = "OK";
            errorMessage = string.Empty;

            try
            {
                using (var runspace = CreateRunspace())
                using (var powerShell = PowerShell.Create())
                {
                    powerShell.Runspace = runspace;
                    powerShell.AddCommand("Get-DistributionGroup");

                    if (!string.IsNullOrEmpty(filter))
                    {
                        powerShell.AddParameter("Filter", filter);
                    }

                    return InvokePowerShellWithTimeout(powerShell, PowerShellInvokeTimeout, "Get-DistributionGroup filter='" + (filter ?? string.Empty) + "'");
                }
            }
            catch (TimeoutException tex)
            {
                cLogManager.LogException(tex);
                errorCode = "EXCH_GET_DISTRIBUTIONGROUPS_TIMEOUT";
                errorMessage = tex.Message;
                return null;
            }
            catch (Exception ex)
            {
                cLogManager.LogException(ex);
                errorCode = "EXCH_GET_DISTRIBUTIONGROUPS_FAILED";
                errorMessage = ex.Message;
                return null;
            }
            finally
            {
                cLogManager.LogMethodEnd(MethodBase.GetCurrentMethod());
            }
        }

        /// <summary>
        /// Same pattern as GetSharedMailboxByAddress, for distribution groups: any identity is
        /// accepted, the first result is returned, and null stands for both errors and not found.
        /// </summary>
        public PSObject GetDistributionGroupByAddress(string primarySmtpAddress)
        {
            cLogManager.LogMethodBegin(MethodBase.GetCurrentMethod());
            try
            {
                using (var runspace = CreateRunspace())
                using (var powerShell = PowerShell.Create())
                {
                    powerShell.Runspace = runspace;
                    powerShell.AddCommand("Get-DistributionGroup")
                              .AddParameter("Identity", primarySmtpAddress);

                    var results = InvokePowerShellWithTimeout(powerShell, PowerShellInvokeTimeout, "Get-DistributionGroup address='" + primarySmtpAddress + "'");
                    return results.Count > 0 ? results[0] : null;
                }
            }
            catch (Exception ex)
            {
                cLogManager.LogException(ex);
                return null;
            }
            finally
            {
                cLogManager.LogMethodEnd(MethodBase.GetCurrentMethod());
            }
        }

        /// <summary>
        /// Returns only the members of a distribution list that are groups, each resolved in AD and
        /// wrapped as a PSObject with SamAccountName, Name, Sid, DistinguishedName and the
        /// GroupPrincipal. Unlike its neighbours, this method has no catch, so runspace, cmdlet and
        /// directory errors reach the caller.
        /// </summary>
        public IEnumerable<PSObject> GetDistributionGroupMembers(string distributionListIdentity)
        {
            using (var runspace = CreateRunspace())
            using (var ps = PowerShell.Create())
            {
                ps.Runspace = runspace;
                // ResultSize Unlimited lifts Exchange's default cap on the number of returned
                // recipients, so large lists are read completely.
                ps.AddCommand("Get-DistributionGroupMember")
                  .AddParameter("Identity", distributionListIdentity)
                  .AddParameter("ResultSize", "Unlimited")
                  .AddParameter("ErrorAction", "Stop");

                var results = InvokePowerShellWithTimeout(ps, PowerShellInvokeTimeout, "Get-DistributionGroupMember '" + distributionListIdentity + "'");
                if (ps.HadErrors || results.Count == 0)
                    return Enumerable.Empty<PSObject>();

                var fullMemberList = new List<PSObject>();
                foreach (var memberObj in results)
                {
                    var recipientType =
                        memberObj.Properties["RecipientTypeDetails"]
                                    ?.Value
                                    ?.ToString() ?? "";
                    if (recipientType.IndexOf("Group", StringComparison.OrdinalIgnoreCase) <= 0)
                        continue;

                    // Members without a Name are skipped, because Name is the key for the AD
                    // lookup.
                    var memberName =
                        memberObj.Properties["Name"]
                                ?.Value
                                ?.ToString();
                    if (string.IsNullOrEmpty(memberName))
                        continue;

                    // This context targets the domain of the running process and uses its own
                    // identity, not _domain or the stored credential. A new context is opened for
                    // each member.
                    using (var context = new PrincipalContext(ContextType.Domain))
                    using (var principal = GroupPrincipal.FindByIdentity(context, IdentityType.Name, memberName))
                    {
                        // FindByIdentity with IdentityType.Name matches the name attribute. A
                        // member that does not resolve to a group in AD is skipped.
                        if (principal == null)
                            continue;

                        var serialized = new PSObject();
                        serialized.Properties.Add(new PSNoteProperty("SamAccountName", principal.SamAccountName));
                        serialized.Properties.Add(new PSNoteProperty("Name", principal.Name));
                        serialized.Properties.Add(new PSNoteProperty("Sid", principal.Sid.Value));
                        serialized.Properties.Add(new PSNoteProperty("DistinguishedName", principal.DistinguishedName));
                        serialized.Properties.Add(new PSNoteProperty("GroupPrincipal", principal));
                        fullMemberList.Add(serialized);
                    }
                }

                return fullMemberList;
            }
        }

        /// <summary>
        /// Lists the users holding explicit Send-As on a mailbox. It reads the mailbox's AD
        /// permissions, keeps non-inherited entries whose ExtendedRights include Send-As, drops
        /// system and self trustees, and resolves each remaining trustee with Get-User. It calls
        /// Invoke directly, without the pipeline timeout; errors or exceptions give an empty
        /// result.
        /// </summary>
        public IEnumerable<PSObject> GetSendAsPermissionMembers(string mailboxIdentity)
        {
            cLogManager.LogMethodBegin(MethodBase.GetCurrentMethod());

            try
            {
                using (var runspace = CreateRunspace())
                using (var ps       = PowerShell.Create())
                {
                    ps.Runspace = runspace;
                    ps.AddCommand("Get-ADPermission")
                      .AddParameter("Identity", mailboxIdentity);

                    var results = ps.Invoke();
                    if (ps.HadErrors)
                        return Enumerable.Empty<PSObject>();

                    var fullMemberList = new List<PSObject>();
                    // A second PowerShell instance shares the same open runspace, so Get-User runs
                    // in the existing session while the first results are iterated.
                    using (var ps2 = PowerShell.Create())
                    {
                        ps2.Runspace = runspace;

                        foreach (var permObj in results)
                        {
                            // A null IsInherited value counts as inherited and is skipped, so only
                            // explicit entries are evaluated.
                            if ((bool?)permObj.Properties["IsInherited"].Value ?? true)
                                continue;

                            object rawRights = permObj.Properties["ExtendedRights"]?.Value;
                            IEnumerable<object> rights = null;
                            // ExtendedRights can arrive as a collection, a PSObject wrapping a
                            // collection, or a single value, and all three are normalised to a
                            // sequence. A string is excluded from the first case because it is
                            // itself enumerable and would split into characters.
                            if (rawRights is IEnumerable rEnum && !(rawRights is string))
                                rights = rEnum.Cast<object>();
                            else if (rawRights is PSObject psObj && psObj.BaseObject is IEnumerable baseEnum)
                                rights = baseEnum.Cast<object>();
                            else if (rawRights != null)
                                rights = new[] { rawRights };

                            if (rights == null) continue;

                            // Rights are compared after trimming and ignoring case, so ' send-as '
                            // also matches.
                            var rightsList = rights.Select(r => r.ToString().Trim()).ToList();
                            if (!rightsList.Any(rs => string.Equals(rs, "Send-As", StringComparison.OrdinalIgnoreCase)))
                                continue;

                            var user = permObj.Properties["User"]?.Value?.ToString() ?? "";
                            // Skips trustees that start with NT AUTHORITY and any that contain
                            // SELF or Administrator anywhere in the name, all compared
                            // case-insensitively.
                            if (user.StartsWith("NT AUTHORITY", StringComparison.OrdinalIgnoreCase) ||
                                user.IndexOf("SELF", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                user.IndexOf("Administrator", StringComparison.OrdinalIgnoreCase) >= 0)
                                continue;

                            ps2.Commands.Clear();
                            ps2.AddCommand("Get-User")
                               .AddParameter("Identity", user);
                            // Only trustees that Get-User resolves are returned. Errors from this
                            // direct Invoke are not checked, and an unresolved trustee is simply
                            // left out.
                            var userObjs = ps2.Invoke();
                            if (userObjs.Count > 0)
                                fullMemberList.Add(userObjs[0]);
                        }
                    }

                    return fullMemberList;
                }
            }
            catch (Exception ex)
            {
                cLogManager.LogException(ex);
                return Enumerable.Empty<PSObject>();
            }
            finally
            {
                cLogManager.LogMethodEnd(MethodBase.GetCurrentMethod());
            }
        }

        /// <summary>
        /// Group counterpart of GetSendAsPermissionMembers, with the same filtering of explicit
        /// Send-As entries. Trustees are resolved as AD groups and returned in the same PSObject
        /// shape as GetDistributionGroupMembers. The pipeline runs with ErrorAction Stop and the
        /// timeout, and any failure is logged and gives an empty sequence.
        /// </summary>
        public IEnumerable<PSObject> GetSendAsPermissionGroups(string mailboxIdentity)
        {
            cLogManager.LogMethodBegin(MethodBase.GetCurrentMethod());

            try
            {
                using (var runspace = CreateRunspace())
                using (var ps       = PowerShell.Create())
                {
                    ps.Runspace = runspace;
                    ps.AddCommand("Get-ADPermission")
                      .AddParameter("Identity", mailboxIdentity)
                      .AddParameter("ErrorAction", "Stop");

                    var results = InvokePowerShellWithTimeout(ps, PowerShellInvokeTimeout, "Get-ADPermission (SendAsGroups) '" + mailboxIdentity + "'");
                    if (ps.HadErrors || results.Count == 0)
                        return Enumerable.Empty<PSObject>();

                    var groupMembers = new List<PSObject>();

                    foreach (var perm in results)
                    {
                        if ((bool?)perm.Properties["IsInherited"].Value ?? true) continue;
                        object rawRights = perm.Properties["ExtendedRights"]?.Value;
                        IEnumerable<object> rights = null;
                        if (rawRights is IEnumerable rEnum && !(rawRights is string))
                            rights = rEnum.Cast<object>();
                        else if (rawRights is PSObject psObj && psObj.BaseObject is IEnumerable baseEnum)
                            rights = baseEnum.Cast<object>();
                        else if (rawRights != null)
                            rights = new[] { rawRights };
                        if (rights == null || !rights.Select(r => r.ToString().Trim()).Any(s => string.Equals(s, "Send-As", StringComparison.OrdinalIgnoreCase)))
                            continue;

                        var domainUser = perm.Properties["User"]?.Value?.ToString() ?? "";
                        var lower      = domainUser.ToLowerInvariant();
                        // Only DOMAIN\name trustees are kept. System, self and administrator
                        // entries are filtered case-insensitively through the lowercased copy.
                        if (
                            !domainUser.Contains("\\") ||
                            lower.StartsWith("nt authority") ||
                            lower.Contains("self")          ||
                            lower.Contains("administrator")
                        )
                            continue;

                        // SamAccountName extrahieren
                        var samAccountName = domainUser.Split('\\').Last();

                        // The part after the last backslash, for example 'GroupA' from
                        // 'DOMAIN\GroupA', is looked up in the process's own domain.
                        // FindByIdentity without an identity type can match it as a SAM name, name
                        // or another identity form. Non-groups and unknown names are skipped.
                        using (var context = new PrincipalContext(ContextType.Domain))
                        using (var principal = GroupPrincipal.FindByIdentity(context, samAccountName))
                        {
                            if (principal == null) continue;

                            var serialized = new PSObject();
                            serialized.Properties.Add(new PSNoteProperty("SamAccountName",   principal.SamAccountName));
                            serialized.Properties.Add(new PSNoteProperty("Name",             principal.Name));
                            serialized.Properties.Add(new PSNoteProperty("Sid",              principal.Sid.Value));
                            serialized.Properties.Add(new PSNoteProperty("DistinguishedName", principal.DistinguishedName));
                            serialized.Properties.Add(new PSNoteProperty("GroupPrincipal",   principal));
                            groupMembers.Add(serialized);
                        }
                    }

                    return groupMembers;
                }
            }
            catch (Exception ex)
            {
                cLogManager.LogException(ex);
                return Enumerable.Empty<PSObject>();
            }
            finally
            {
                cLogManager.LogMethodEnd(MethodBase.GetCurrentMethod());
            }
        }

        /// <summary>
        /// Same flow as GetSendAsPermissionGroups, but reads from Get-MailboxPermission and filters
        /// on an AccessRights entry equal to FullAccess. Here the rights are compared without
        /// trimming, so a value with surrounding spaces would not match.
        /// </summary>
        public IEnumerable<PSObject> GetFullAccessPermissionGroups(string mailboxIdentity)
        {
            cLogManager.LogMethodBegin(MethodBase.GetCurrentMethod());

            try
            {
                using (var runspace = CreateRunspace())
                using (var ps       = PowerShell.Create())
                {
                    ps.Runspace = runspace;
                    ps.AddCommand("Get-MailboxPermission")
                      .AddParameter("Identity", mailboxIdentity)
                      .AddParameter("ErrorAction", "Stop");
                    var results = InvokePowerShellWithTimeout(ps, PowerShellInvokeTimeout, "Get-MailboxPermission (FullAccessGroups) '" + mailboxIdentity + "'");
                    if (ps.HadErrors || results.Count == 0)
                        return Enumerable.Empty<PSObject>();

                    var groupMembers = new List<PSObject>();
                    foreach (var perm in results)
                    {
                        if ((bool?)perm.Properties["IsInherited"].Value ?? true) continue;
                        object rawRights = perm.Properties["AccessRights"]?.Value;
                        IEnumerable<object> rights = null;
                        if (rawRights is IEnumerable rEnum && !(rawRights is string))
                            rights = rEnum.Cast<object>();
                        else if (rawRights is PSObject psObj && psObj.BaseObject is IEnumerable baseEnum)
                            rights = baseEnum.Cast<object>();
                        else if (rawRights != null)
                            rights = new[] { rawRights };
                        if (rights == null || !rights.Any(r => string.Equals(r.ToString(), "FullAccess", StringComparison.OrdinalIgnoreCase)))
                            continue;

                        var domainUser   = perm.Properties["User"]?.Value?.ToString() ?? "";
                        var lower        = domainUser.ToLowerInvariant();
                        if (
                            !domainUser.Contains("\\") ||
                            lower.StartsWith("nt authority") ||
                            lower.Contains("self")          ||
                            lower.Contains("administrator")
                        )
                            continue;

                        // As in the Send-As variant, only the SAM name after the backslash is
                        // passed to the domain lookup.
                        var samAccountName = domainUser.Split('\\').Last();
                        using (var context = new PrincipalContext(ContextType.Domain))
                        using (var principal = GroupPrincipal.FindByIdentity(context, samAccountName))
                        {
                            if (principal == null) continue;

                            var serialized = new PSObject();
                            serialized.Properties.Add(new PSNoteProperty("SamAccountName",    principal.SamAccountName));
                            serialized.Properties.Add(new PSNoteProperty("Name",              principal.Name));
                            serialized.Properties.Add(new PSNoteProperty("Sid",               principal.Sid.Value));
                            serialized.Properties.Add(new PSNoteProperty("DistinguishedName", principal.DistinguishedName));
                            serialized.Properties.Add(new PSNoteProperty("GroupPrincipal",    principal));
                            groupMembers.Add(serialized);
                        }
                    }

                    return groupMembers;
                }
            }
            catch (Exception ex)
            {
                cLogManager.LogException(ex);
                return Enumerable.Empty<PSObject>();
            }
            finally
            {
                cLogManager.LogMethodEnd(MethodBase.GetCurrentMethod());
            }
        }

        /// <summary>
        /// Lists users with FullAccess on a mailbox by resolving each permission trustee through
        /// Get-User. Exchange filters by AccessRights itself here, inheritance is not checked, and
        /// trustees containing 'NT AUTHORITY' or 'Administrator' are excluded with a case-sensitive
        /// comparison.
        /// </summary>
        public IEnumerable<PSObject> GetMailboxPermissionMembers(string mailboxIdentity)
        {
            cLogManager.LogMethodBegin(MethodBase.GetCurrentMethod());

            try
            {
                using (var runspace = CreateRunspace())
                using (var ps       = PowerShell.Create())
                {
                    ps.Runspace = runspace;
                    ps.AddCommand("Get-MailboxPermission")
                      .AddParameter("Identity", mailboxIdentity)
                      .AddParameter("AccessRights", "FullAccess");

                    // Invoked directly, with no pipeline timeout and no error check. Any exception
                    // is caught below and yields an empty sequence.
                    var rawPermissions = ps.Invoke();
                    // The Where filter is lazy and is evaluated as the loop below iterates it.
                    var userPermissions = rawPermissions
                        .Where(p => !p.Properties["User"].Value.ToString().Contains("NT AUTHORITY")
                                 && !p.Properties["User"].Value.ToString().Contains("Administrator"));

                    var fullMemberList = new List<PSObject>();
                    // Get-User runs on a second PowerShell instance that shares the open runspace.
                    // Trustees it cannot resolve are left out.
                    using (var ps2 = PowerShell.Create())
                    {
                        ps2.Runspace = runspace;

                        foreach (var p in userPermissions)
                        {
                            ps2.Commands.Clear();
                            ps2.AddCommand("Get-User")
                               .AddParameter("Identity", p.Properties["User"].Value.ToString());
                            var userObjs = ps2.Invoke();
                            if (userObjs.Count > 0)
                                fullMemberList.Add(userObjs[0]);
                        }
                    }

                    return fullMemberList;
                }
            }
            catch (Exception ex)
            {
                cLogManager.LogException(ex);
                return Enumerable.Empty<PSObject>();
            }
            finally
            {
                cLogManager.LogMethodEnd(MethodBase.GetCurrentMethod());
            }
        }

        /// <summary>
        /// Retrieves all security groups based on naming convention
        /// </summary>
        /// <param name="nameWildcard">Optional name wildcard</param>
        /// <returns>Collection of PSObjects representing security groups</returns>
        public IEnumerable<PSObject> GetSecurityGroups(string nameWildcard)
        {
            // Failures are swallowed into an empty list. EnsureSecurityGroup and
            // WaitForGroupReplication rely on this and treat a failed search as 'no such group'.
            IEnumerable<PSObject> result = GetSecurityGroups(nameWildcard, out string _, out string _);
            return result ?? new List<PSObject>();
        }

        /// <summary>
        /// Finds groups under the OU whose name matches nameWildcard, where '*' works as a wildcard
        /// in PrincipalSearcher query-by-example, for example 'P_Sales*'. Each match becomes a
        /// PSObject with SamAccountName, DisplayName (the principal's Name), Sid and
        /// DistinguishedName, using empty strings for missing SID or DN values.
        /// </summary>
        public IEnumerable<PSObject> GetSecurityGroups(string nameWildcard, out string errorCode, out string errorMessage)
        {
            cLogManager.LogMethodBegin(MethodBase.GetCurrentMethod());
            errorCode = "OK";
            errorMessage = string.Empty;

            try
            {
                // GetNetworkCredential exposes the plain-text password that PrincipalContext
                // needs.
                var networkCred = _credential.GetNetworkCredential();

                // The context is scoped to _domain with the OU as its container, so groups
                // elsewhere in the domain are not returned.
                using (var ctx = new PrincipalContext(ContextType.Domain,
                    _domain,
                    _organizationalUnit,
                    networkCred.UserName,
                    networkCred.Password))
                using (var principal = new GroupPrincipal(ctx) { Name = nameWildcard })
                using (var searcher = new PrincipalSearcher(principal))
                {
                    var result = new List<PSObject>();
                    // FindAll runs and is fully enumerated inside the task, so the 120 s limit
                    // covers the whole search and not just its start.
                    var searchTask = Task.Run(() => searcher.FindAll().OfType<GroupPrincipal>().ToList());
                    if (!searchTask.Wait(PowerShellInvokeTimeout))
                    {
                        // Surfaces as EXCH_GET_SECURITYGROUPS_TIMEOUT through the catch below.
                        throw new TimeoutException(
                            string.Format("Directory search operation 'GetSecurityGroups' timed out after {0:0} seconds.", PowerShellInvokeTimeout.TotalSeconds));
                    }

                    foreach (var g in searchTask.Result)
                    {
                        // The underlying DirectoryEntry is used only to read distinguishedName. If
                        // it is not a DirectoryEntry, the DN becomes an empty string.
                        var underlying = g.GetUnderlyingObject() as DirectoryEntry;
                        var serialized = new PSObject();
                        serialized.Properties.Add(new PSNoteProperty("SamAccountName", g.SamAccountName));
                        serialized.Properties.Add(new PSNoteProperty("DisplayName", g.Name));
                        serialized.Properties.Add(new PSNoteProperty("Sid", g.Sid?.Value ?? string.Empty));
                        serialized.Properties.Add(new PSNoteProperty("DistinguishedName", underlying?.Properties["distinguishedName"]?.Value?.ToString() ?? string.Empty));
                        result.Add(serialized);
                    }

                    return result;
                }
            }
            catch (TimeoutException tex)
            {
                cLogManager.LogException(tex);
                errorCode = "EXCH_GET_SECURITYGROUPS_TIMEOUT";
                errorMessage = tex.Message;
                return null;
            }
            catch (Exception ex)
            {
                cLogManager.LogException(ex);
                errorCode = "EXCH_GET_SECURITYGROUPS_FAILED";
                errorMessage = ex.Message;
                return null;
            }
            finally
            {
                cLogManager.LogMethodEnd(MethodBase.GetCurrentMethod());
            }
        }

        /// <summary>
        /// Adds a member to a distribution group
        /// </summary>
        /// <param name="groupName">Name of the distribution group</param>
        /// <param name="member">Member to add</param>
        public void AddMemberToDistributionGroup(string groupName, string member)
        {
            // Runs one Add-DistributionGroupMember in a fresh session. Any error the cmdlet
            // reports is turned into an exception, logged and rethrown.
            cLogManager.LogMethodBegin(MethodBase.GetCurrentMethod());

            try
            {
                using (var runspace = CreateRunspace())
                using (var powerShell = PowerShell.Create())
                {
                    powerShell.Runspace = runspace;
                    powerShell.AddCommand("Add-DistributionGroupMember")
                             .AddParameter("Identity", groupName)
                             .AddParameter("Member", member);
                    InvokePowerShellWithTimeout(powerShell, PowerShellInvokeTimeout, "Add-DistributionGroupMember '" + groupName + "'");
                }
            }
            catch (Exception ex)
            {
                cLogManager.LogException(ex);
                throw;
            }
            finally
            {
                cLogManager.LogMethodEnd(MethodBase.GetCurrentMethod());
            }
        }

        /// <summary>
        /// Removes a member from a distribution group
        /// </summary>
        /// <param name="groupName">Name of the distribution group</param>
        /// <param name="member">Member to remove</param>
        public void RemoveMemberFromDistributionGroup(string groupName, string member)
        {
            // Confirm false suppresses the confirmation prompt, which a remote pipeline without an
            // interactive host could not answer. Errors are logged and rethrown.
            cLogManager.LogMethodBegin(MethodBase.GetCurrentMethod());

            try
            {
                using (var runspace = CreateRunspace())
                using (var powerShell = PowerShell.Create())
                {
                    powerShell.Runspace = runspace;
                    powerShell.AddCommand("Remove-DistributionGroupMember")
                             .AddParameter("Identity", groupName)
                             .AddParameter("Member", member)
                             .AddParameter("Confirm", false);
                    InvokePowerShellWithTimeout(powerShell, PowerShellInvokeTimeout, "Remove-DistributionGroupMember '" + groupName + "'");
                }
            }
            catch (Exception ex)
            {
                cLogManager.LogException(ex);
                throw;
            }
            finally
            {
                cLogManager.LogMethodEnd(MethodBase.GetCurrentMethod());
            }
        }

        /// <summary>
        /// Adds permissions to a shared mailbox
        /// </summary>
        /// <param name="mailboxName">Name of the shared mailbox</param>
        /// <param name="user">User to grant permissions</param>
        /// <param name="accessRight">Access right to grant (default: FullAccess)</param>
        public void AddMailboxPermission(string mailboxName, string user, string accessRight = "FullAccess")
        {
            // Grants accessRight, FullAccess by default, to user in a fresh session. Errors
            // reported by the cmdlet throw after being logged.
            cLogManager.LogMethodBegin(MethodBase.GetCurrentMethod());

            try
            {
                using (var runspace = CreateRunspace())
                using (var powerShell = PowerShell.Create())
                {
                    powerShell.Runspace = runspace;
                    powerShell.AddCommand("Add-MailboxPermission")
                             .AddParameter("Identity", mailboxName)
                             .AddParameter("User", user)
                             .AddParameter("AccessRights", accessRight)
                             .AddParameter("InheritanceType", "All");
                    InvokePowerShellWithTimeout(powerShell, PowerShellInvokeTimeout, "Add-MailboxPermission '" + mailboxName + "'");
                }
            }
            catch (Exception ex)
            {
                cLogManager.LogException(ex);
                throw;
            }
            finally
            {
                cLogManager.LogMethodEnd(MethodBase.GetCurrentMethod());
            }
        }

        /// <summary>
        /// Removes permissions from a shared mailbox
        /// </summary>
        /// <param name="mailboxName">Name of the shared mailbox</param>
        /// <param name="user">User to remove permissions from</param>
        /// <param name="accessRight">Access right to remove (default: FullAccess)</param>
        public void RemoveMailboxPermission(string mailboxName, string user, string accessRight = "FullAccess")
        {
            // Mirror of AddMailboxPermission, with the same AccessRights and InheritanceType
            // values and Confirm false to skip the prompt. Errors are logged and rethrown.
            cLogManager.LogMethodBegin(MethodBase.GetCurrentMethod());

            try
            {
                using (var runspace = CreateRunspace())
                using (var powerShell = PowerShell.Create())
                {
                    powerShell.Runspace = runspace;
                    powerShell.AddCommand("Remove-MailboxPermission")
                             .AddParameter("Identity", mailboxName)
                             .AddParameter("User", user)
                             .AddParameter("AccessRights", accessRight)
                             .AddParameter("InheritanceType", "All")
                             .AddParameter("Confirm", false);
                    InvokePowerShellWithTimeout(powerShell, PowerShellInvokeTimeout, "Remove-MailboxPermission '" + mailboxName + "'");
                }
            }
            catch (Exception ex)
            {
                cLogManager.LogException(ex);
                throw;
            }
            finally
            {
                cLogManager.LogMethodEnd(MethodBase.GetCurrentMethod());
            }
        }

        /// <summary>
        /// Adds SendAs permission for a user to a mailbox using Exchange's Add-ADPermission.
        /// </summary>
        /// <param name="mailboxName">Name, alias or identity of the mailbox</param>
        /// <param name="user">SAMAccountName or UPN of the user or group to grant</param>
        /// <returns>True if successful, false otherwise</returns>
        public async Task<bool> AddSendAsPermission(string mailboxName, string user)
        {
            // Runs synchronously despite the Task return type, using a direct Invoke with no
            // pipeline timeout. The result is true only when Add-ADPermission returned at least
            // one object. An exception is logged and gives false.
            cLogManager.LogMethodBegin(MethodBase.GetCurrentMethod());
            try
            {
                using (var runspace = CreateRunspace())
                using (var ps = PowerShell.Create())
                {
                    ps.Runspace = runspace;
                    ps.AddCommand("Add-ADPermission")
                      .AddParameter("Identity", mailboxName)
                      .AddParameter("User", user)
                      .AddParameter("ExtendedRights", "Send-As")
                      .AddParameter("AccessRights", "ExtendedRight");
                    var results = ps.Invoke();
                    return results.Count > 0;
                }
            }
            catch (Exception ex)
            {
                cLogManager.LogException(ex);
                return false;
            }
            finally
            {
                cLogManager.LogMethodEnd(MethodBase.GetCurrentMethod());
            }
        }

        /// <summary>
        /// Removes SendAs permission for a user from a mailbox using Exchange's Remove-ADPermission.
        /// </summary>
        /// <param name="mailboxName">Name, alias or identity of the mailbox</param>
        /// <param name="user">SAMAccountName or UPN of the user or group to remove</param>
        /// <returns>True if successful, false otherwise</returns>
        public async Task<bool> RemoveSendAsPermission(string mailboxName, string user)
        {
            // Same contract as AddSendAsPermission, applied to Remove-ADPermission with Confirm
            // false. Returns true only if the cmdlet returned output.
            cLogManager.LogMethodBegin(MethodBase.GetCurrentMethod());
            try
            {
                using (var runspace = CreateRunspace())
                using (var ps = PowerShell.Create())
                {
                    ps.Runspace = runspace;
                    ps.AddCommand("Remove-ADPermission")
                      .AddParameter("Identity", mailboxName)
                      .AddParameter("User", user)
                      .AddParameter("ExtendedRights", "Send-As")
                      .AddParameter("AccessRights", "ExtendedRight")
                      .AddParameter("Confirm", false);
                    var results = ps.Invoke();
                    return results.Count > 0;
                }
            }
            catch (Exception ex)
            {
                cLogManager.LogException(ex);
                return false;
            }
            finally
            {
                cLogManager.LogMethodEnd(MethodBase.GetCurrentMethod());
            }
        }

        /// <summary>
        /// Creates a shared mailbox using Exchange's New-Mailbox cmdlet with shared mailbox type
        /// </summary>
        /// <param name="name">Name of the shared mailbox</param>
        /// <param name="alias">Alias of the shared mailbox</param>
        /// <param name="initialMembers">Optional list of initial members with full access</param>
        public void CreateSharedMailbox(string name, string alias, List<string> initialMembers = null)
        {
            // Creates a shared mailbox without role groups: New-Mailbox in the OU, then FullAccess
            // for each initial member in the same session. Failures are logged and rethrown; a
            // failing grant stops the loop and leaves the mailbox and earlier grants in place.
            cLogManager.LogMethodBegin(MethodBase.GetCurrentMethod());

            try
            {
                using (var runspace = CreateRunspace())
                using (var powerShell = PowerShell.Create())
                {
                    powerShell.Runspace = runspace;

                    // Create shared mailbox
                    powerShell.AddCommand("New-Mailbox")
                             .AddParameter("Name", name)
                             .AddParameter("Alias", alias)
                             .AddParameter("Shared", true)
                             .AddParameter("OrganizationalUnit", _organizationalUnit);
                    InvokePowerShellWithTimeout(powerShell, PowerShellInvokeTimeout, "New-Mailbox '" + name + "'");

                    // Add initial members with full access if specified
                    if (initialMembers != null)
                    {
                        foreach (var member in initialMembers)
                        {
                            powerShell.Commands.Clear();
                            powerShell.AddCommand("Add-MailboxPermission")
                                     .AddParameter("Identity", name)
                                     .AddParameter("User", member)
                                     .AddParameter("AccessRights", "FullAccess")
                                     .AddParameter("InheritanceType", "All");
                            InvokePowerShellWithTimeout(powerShell, PowerShellInvokeTimeout, "Add-MailboxPermission '" + name + "'");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                cLogManager.LogException(ex);
                throw;
            }
            finally
            {
                cLogManager.LogMethodEnd(MethodBase.GetCurrentMethod());
            }
        }

        /// <summary>
        /// Accumulates a composite workflow's result before it is returned as a tuple. ObjectGuid
        /// defaults to Guid.Empty. Groups is created once in the constructor and has a private
        /// setter, so it is never null and cannot be replaced from outside.
        /// </summary>
        private class CreationResult
        {
            public Guid ObjectGuid { get; set; }

            public List<Tuple<string, string, string, string>> Groups { get; private set; }

            public CreationResult()
            {
                Groups = new List<Tuple<string, string, string, string>>();
            }
        }
    }
}
