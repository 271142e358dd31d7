/*
 * Models one Exchange shared mailbox as a permission-bearing data area with no children, built
 * either directly or through Load, which looks the mailbox up by its primary SMTP address through
 * the provider's exchangeManager. The object GUID becomes TechnicalName, which keys the owner and
 * group lookups, while DisplayName is what the grant and revoke calls pass to the provider. The
 * constructor starts assignPermissionGroups without awaiting it. That method fills the three
 * group-identifier fields from the mailbox's FullAccess and SendAs groups, so a reader of those
 * fields right after construction may still see their initial value.
 */
using LORDALIX.Logging;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Reflection;
using System.Security.Principal;
using System.Threading.Tasks;

namespace LORDALIX.LIAM
{
	public class cLiamExchangeSharedMailbox : cLiamDataAreaBase
	{
		/// <summary>
		/// Kept so the instance methods can reach exchangeManager and the provider's
		/// group-membership helpers after construction.
		/// </summary>
		public readonly cLiamProviderExchange Provider = null;

		public readonly string PrimarySmtpAddress = null;
		public readonly string Alias = null;

		/// <summary>
		/// Holds the SID of the managed-by group of a FullAccess group. It keeps its initial value
		/// until assignPermissionGroups finds one.
		/// </summary>
		public string OwnerGroupIdentifier = "S-1-0-0";
		/// <summary>
		/// When several FullAccess groups qualify, the last one enumerated wins, because each match
		/// overwrites this field.
		/// </summary>
		public string FullAccessGroupSid = "S-1-0-0";
		public string SendAsGroupSid = "S-1-0-0";

		public cLiamExchangeSharedMailbox(cLiamProviderExchange Provider, string displayName, string primarySmtpAddress, string alias, string objectGuid) : base(Provider)
		{
			this.Provider = Provider;

			TechnicalName = objectGuid;
			DisplayName = displayName;
			PrimarySmtpAddress = primarySmtpAddress;
			Alias = alias;

			// UID is the mailbox type's integer enum value and the SMTP address joined by a pipe,
			// for example "<type number>|<address>". Two objects for the same address therefore
			// share a UID.
			UID = getUID(primarySmtpAddress);
			Level = 0;
			DataType = eLiamDataAreaTypes.ExchangeSharedMailbox;

			SupportsOwners = true;
			SupportsPermissions = true;

			// An async method runs synchronously only up to its first await that does not finish
			// at once. Any work after that continues after the constructor has returned, and its
			// exceptions are only logged inside the method.
			assignPermissionGroups(Provider).ConfigureAwait(false);
		}

		internal static string getUID(string primarySmtpAddress)
		{
			return string.Format("{0}|{1}", (int)eLiamDataAreaTypes.ExchangeSharedMailbox, primarySmtpAddress);
		}

		/// <summary>
		/// Returns null both when Exchange has no such mailbox and when any step throws, so callers
		/// cannot tell the two cases apart. There is no await, so it completes synchronously.
		/// </summary>
		public static async Task<cLiamExchangeSharedMailbox> Load(cLiamProviderExchange Provider, string primarySmtpAddress)
		{
			MethodBase CM = MethodInfo.GetCurrentMethod();
			cLogManager.LogMethodBegin(CM);
			try
			{
				var mailbox = Provider.exchangeManager.GetSharedMailboxByAddress(primarySmtpAddress);
				if (mailbox == null)
					return null;

				var displayName = mailbox.Properties["DisplayName"]?.Value?.ToString();
				var alias = mailbox.Properties["Alias"]?.Value?.ToString();
				// This GUID becomes TechnicalName, which later identifies the mailbox in the
				// permission and group queries.
				var objectGuid = cLiamProviderExchange.ExtractObjectGuid(mailbox.Properties);

				return new cLiamExchangeSharedMailbox(Provider, displayName, primarySmtpAddress, alias, objectGuid);
			}
			catch (Exception E)
			{
				cLogManager.LogException(E, LogLevels.Error);
				return null;
			}
			finally
			{
				cLogManager.LogMethodEnd(CM);
			}
		}

		/// <summary>
		/// Returns an empty list when exchangeManager yields null, but null when an exception is
		/// thrown, so callers must handle both.
		/// </summary>
		public override async Task<List<cLiamUserInfo>> GetOwnersAsync()
		{
			MethodBase CM = MethodInfo.GetCurrentMethod();
			cLogManager.LogMethodBegin(CM);
			try
			{
				// These are the mailbox permission members resolved by object GUID, not by
				// address. Each is mapped field by field, and missing properties become null.
				var owners = Provider.exchangeManager.GetMailboxPermissionMembers(TechnicalName);
				if (owners == null)
					return new List<cLiamUserInfo>();

				var result = new List<cLiamUserInfo>();
				foreach (var owner in owners)
				{
					result.Add(new cLiamUserInfo
					{
						DisplayName = owner.Properties["DisplayName"]?.Value?.ToString(),
						UserPrincipalName = owner.Properties["UserPrincipalName"]?.Value?.ToString(),
						EMail = owner.Properties["PrimarySmtpAddress"]?.Value?.ToString(),
						SID = owner.Properties["Sid"]?.Value?.ToString(),
					});
				}
				return result;
			}
			catch (Exception E)
			{
				cLogManager.LogException(E, LogLevels.Error);
				return null;
			}
			finally
			{
				cLogManager.LogMethodEnd(CM);
			}
		}

		public override async Task<cLiamPermissionResult> GrantPermissionAsync(cLiamUserInfo User, eLiamAccessRoles Role)
		{
			MethodBase CM = MethodInfo.GetCurrentMethod();
			cLogManager.LogMethodBegin(CM);
			try
			{
				// Rechte Der Gruppe geben
				var success = false;
				// Only ExchangeSMBFullAccess and ExchangeSMBSendAs are handled; any other role is
				// logged and reported as invalid without calling Exchange.
				switch (Role)
				{
					// FullAccess is granted through the provider's group membership using the
					// mailbox DisplayName. This depends on DisplayName matching what
					// AddMemberToGroup expects.
					case eLiamAccessRoles.ExchangeSMBFullAccess:
						success = await Provider.AddMemberToGroup(DisplayName, User.UserPrincipalName, true);
						break;

					case eLiamAccessRoles.ExchangeSMBSendAs:
						// SendAs goes straight to exchangeManager rather than through a group.
						success = await Provider.exchangeManager.AddSendAsPermission(DisplayName, User.UserPrincipalName);
						break;

					default:
						cLogManager.LogEntry($"Unsupported permission role for Exchange mailbox: {Role}", LogLevels.Warning);
						return new cLiamPermissionResult { Valid = false };
				}

				// UserReference is filled even when success is false. Valid is the only signal of
				// outcome.
				return new cLiamPermissionResult
				{
					Valid = success,
					UserReference = User.UserPrincipalName,
				};
			}
			catch (Exception E)
			{
				cLogManager.LogException(E, LogLevels.Error);
				return new cLiamPermissionResult { Valid = false };
			}
			finally
			{
				cLogManager.LogMethodEnd(CM);
			}
		}

		/// <summary>
		/// Mirrors GrantPermissionAsync role for role. Unsupported roles and exceptions both yield
		/// false.
		/// </summary>
		public override async Task<bool> RevokePermissionAsync(cLiamUserInfo User, eLiamAccessRoles Role)
		{
			MethodBase CM = MethodInfo.GetCurrentMethod();
			cLogManager.LogMethodBegin(CM);
			try
			{
				var success = false;
				switch (Role)
				{
					case eLiamAccessRoles.ExchangeSMBFullAccess:
						success = await Provider.RemoveMemberFromGroup(DisplayName, User.UserPrincipalName, true);
						break;

					case eLiamAccessRoles.ExchangeSMBSendAs:
						success = await Provider.exchangeManager.RemoveSendAsPermission(DisplayName, User.UserPrincipalName);
						break;

					default:
						cLogManager.LogEntry($"Unsupported permission role for Exchange mailbox: {Role}", LogLevels.Warning);
						return false;
				}

				return success;
			}
			catch (Exception E)
			{
				cLogManager.LogException(E, LogLevels.Error);
				return false;
			}
			finally
			{
				cLogManager.LogMethodEnd(CM);
			}
		}

		/// <summary>
		/// A shared mailbox is a leaf, so Depth is ignored and the list is always empty.
		/// </summary>
		public override async Task<List<cLiamDataAreaBase>> getChildrenAsync(int Depth = -1)
		{
			return new List<cLiamDataAreaBase>();
		}

		private async Task assignPermissionGroups(cLiamProviderExchange Provider)
		{
			MethodBase CM = MethodInfo.GetCurrentMethod();
			cLogManager.LogMethodBegin(CM);
			try
			{
				// Both the owner and FullAccess conventions must exist or no group fields are set.
				// The SendAs lookup is also skipped, even though it uses neither convention.
				var ownerConventionSettings = Provider.NamingConventions.FirstOrDefault(namingConvention => namingConvention.AccessRole == eLiamAccessRoles.ExchangeSMBOwner);
				var fullAccessConventionSettings = Provider.NamingConventions.FirstOrDefault(namingConvention => namingConvention.AccessRole == eLiamAccessRoles.ExchangeSMBFullAccess);

				if (ownerConventionSettings == null || fullAccessConventionSettings == null)
				{
					cLogManager.LogEntry("Naming conventions for Exchange mailbox permissions not found", LogLevels.Warning);
					return;
				}

				try
				{
					// Get FullAccess groups
					var fullAccessGroups = Provider.exchangeManager.GetFullAccessPermissionGroups(this.TechnicalName);
					if (fullAccessGroups != null)
					{
						foreach (var group in fullAccessGroups)
						{
							// Groups lacking a SamAccountName or a SID are skipped entirely,
							// including their owner lookup.
							var groupSamAccountName = group.Properties["SamAccountName"]?.Value?.ToString();
							var groupSid = group.Properties["Sid"]?.Value?.ToString();

							if (!string.IsNullOrEmpty(groupSamAccountName) && !string.IsNullOrEmpty(groupSid))
							{
								this.FullAccessGroupSid = groupSid;
								cLogManager.LogEntry($"Found FullAccess group {groupSamAccountName} (SID: {groupSid}) for mailbox {this.DisplayName}", LogLevels.Debug);

								var groupDn = group.Properties["DistinguishedName"]?.Value?.ToString();
								if (!string.IsNullOrEmpty(groupDn))
								{
									// The owner group is the one that manages the FullAccess
									// group, found by its distinguished name. Without a DN,
									// OwnerGroupIdentifier stays unchanged.
									var ownerGroup = await Provider.GetManagedByGroup(groupDn);
									if (ownerGroup != null)
									{
										this.OwnerGroupIdentifier = ownerGroup.sid;
										cLogManager.LogEntry($"Found owner group {ownerGroup.TechnicalName} (SID: {ownerGroup.sid}) for mailbox {this.DisplayName}", LogLevels.Debug);
									}
								}
							}
						}
					}

					// Get SendAs groups
					var sendAsGroups = Provider.exchangeManager.GetSendAsPermissionGroups(this.TechnicalName);
					if (sendAsGroups != null)
					{
						foreach (var group in sendAsGroups)
						{
							var groupSamAccountName = group.Properties["SamAccountName"]?.Value?.ToString();
							var groupSid = group.Properties["Sid"]?.Value?.ToString();

							if (!string.IsNullOrEmpty(groupSamAccountName) && !string.IsNullOrEmpty(groupSid))
							{
								// As with FullAccess, the last qualifying SendAs group overwrites
								// any earlier one.
								this.SendAsGroupSid = groupSid;
								cLogManager.LogEntry($"Found SendAs group {groupSamAccountName} (SID: {groupSid}) for mailbox {this.DisplayName}", LogLevels.Debug);
							}
						}
					}
				}
				catch (Exception E)
				{
					cLogManager.LogException(E, LogLevels.Error);
				}
			}
			catch (Exception E)
			{
				cLogManager.LogException(E, LogLevels.Error);
			}
			finally
			{
				cLogManager.LogMethodEnd(CM);
			}
		}
	}
}
