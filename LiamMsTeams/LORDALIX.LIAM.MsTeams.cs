/*
 * Exposes one Microsoft Teams team and its channels as a tree of data areas, with each Graph call
 * going through the provider's MsSharepoint helper. A team (level 0) lists its channels, filtered
 * by the provider's regex and private-channel setting. Each channel (level 1) lists the folders
 * under its root folder, and cLiamDataAreaBase.getChildrenFromListAsync appends deeper levels.
 * Team permissions are read from and written to the group's owner and member lists: owners map to
 * the Owner role and members to Write. Most public methods check the Teams license module first,
 * log method begin and end, and turn exceptions into a null or false result.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Reflection;
using System.Text.RegularExpressions;
using LORDALIX.Matrix42.ServerInfo;
using LORDALIX.Logging;
using LORDALIX.MsGraph;

namespace LORDALIX.LIAM
{
	/// <summary>
	/// Top-level data area for one team; TechnicalName and UID are both the group ID.
	/// </summary>
	public class cLiamMsTeamsTeam : cLiamDataAreaBase
	{
		/// <summary>
		/// Supplies the display-name filter, the private-channel switch and the Graph helper used
		/// by every call below.
		/// </summary>
		public readonly cLiamProviderMsTeams Provider = null;
		/// <summary>
		/// Graph group object; its Channels dictionary is filled on the first getChannels call and
		/// reused afterwards.
		/// </summary>
		private readonly cMsGraphResultGroup MsTeam = null;

        #region Construction / Creation

        /// <summary>
        /// MsTeam must not be null, because its ID and DisplayName are read here; ParentUID is
        /// empty because a team is the root of the tree.
        /// </summary>
        public cLiamMsTeamsTeam(cLiamProviderMsTeams Provider, cMsGraphResultGroup MsTeam) : base(Provider)
        {
            this.Provider = Provider;
            this.MsTeam = MsTeam;

            // DataAreaInfo
            this.TechnicalName = getUID(this.MsTeam.ID);
            this.DisplayName = this.MsTeam.DisplayName;
            this.Level = 0;
            this.UID = getUID(this.MsTeam.ID);
            this.ParentUID = "";
            this.DataType = eLiamDataAreaTypes.MsTeamsTeam;
            this.SupportsOwners = true;
            this.SupportsPermissions = true;
        }
        /// <summary>
        /// A null ID becomes an empty string, so UID and TechnicalName are never null.
        /// </summary>
        internal static string getUID(string TeamID)
        {
            return TeamID ?? "";
        }

        #endregion

        #region getChildrenAsync() + getChannels()

        /// <summary>
        /// Returns null if the team is missing, no Graph helper is available or channel resolution
        /// fails, and otherwise a new list. OnlyPrivate only reaches ResolveChannels on the first
        /// call; once Channels is cached, later calls use the cached set whatever flag they pass.
        /// </summary>
        internal async Task<List<cLiamDataAreaBase>> getChannels(bool OnlyPrivate)
        {

            System.Reflection.MethodBase CM = System.Reflection.MethodInfo.GetCurrentMethod();
            cLogManager.LogMethodBegin(CM);
            try
            {
                if (this.MsTeam == null) return null;

                // With a null provider the filter is null, so no filtering happens, private
                // channels are kept and SP is null.
                string RegExFilter = this.Provider?.DataAreaRegEx;
                cMsGraphSharepoint SP = this.Provider?.MsSharepoint;
                bool WithoutPrivateChannels = this.Provider?.WithoutPrivateChannels ?? false;

                // Get list of channels, if not yet done...
                if (this.MsTeam.Channels == null)
                {
                    // Resolution runs only while Channels is still null.
                    if ((SP == null) || (!await MsTeam.ResolveChannels(SP, OnlyPrivate))) return null;
                }

                // Create list of channels
                List<cLiamDataAreaBase> RetVal = new List<cLiamDataAreaBase>(this.MsTeam.Channels.Count);

                // Regex.Match is unanchored and case-sensitive: a filter "General" keeps both
                // "General" and "Old General" but drops "general". The private check compares
                // MembershipType exactly with "private", so other values such as "standard" are
                // always kept.
                foreach (cMsGraphResultChannel Entry in this.MsTeam.Channels.Values)
                {
                    // Check for filter
                    if((!String.IsNullOrEmpty(RegExFilter)) && (!Regex.Match(Entry.DisplayName, RegExFilter).Success)) continue;

                    //do not add private channels if its disabled
                    if (WithoutPrivateChannels && !String.IsNullOrEmpty(Entry.MembershipType) && Entry.MembershipType == "private")
                    {
                        continue;
                    }
                    // The team is passed as parent, so the channel's UID is built from the channel
                    // ID and this team's UID.
                    cLiamMsTeamsChannel DA = new cLiamMsTeamsChannel(Provider, this, Entry);
                    RetVal.Add(DA);
                }

                return RetVal;
            }
            catch (Exception E)
            {
                // The exception is only logged; control falls through to the final return null.
                cLogManager.LogException(E);
            }
            finally
            {
                cLogManager.LogMethodEnd(CM);
            }
            return null;
        }

        /// <summary>
        /// Direct channels come first in the result, followed by whatever descendants
        /// getChildrenFromListAsync returns for the given Depth. The default value -1 is passed
        /// through unchanged.
        /// </summary>
        public override async Task<List<cLiamDataAreaBase>> getChildrenAsync(int Depth = -1)
        {
            System.Reflection.MethodBase CM = System.Reflection.MethodInfo.GetCurrentMethod();
            cLogManager.LogMethodBegin(CM);
            try
            {
                if (!cLORDALIXLicenseM42ESM.Instance.IsValid || !cLORDALIXLicenseM42ESM.Instance.Modules.ContainsKey(LiamInitializer.msTeamsModuleId))
                {
                    cLogManager.LogEntry("Error: License not valid", LogLevels.Error);
                    return null;
                }

                List<cLiamDataAreaBase> RetVal = await getChannels(false);

                // The descendants are awaited from the channel list before AddRange runs, so the
                // list is not modified while it is being walked.
                if (RetVal != null) RetVal.AddRange(await cLiamDataAreaBase.getChildrenFromListAsync(RetVal, Depth));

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

        #endregion

        /// <summary>
        /// Accepts only a UID with no '|' in it, that is, a plain team ID. For example "t1" is
        /// loaded, while "c1 | t1" splits into two parts and returns null.
        /// </summary>
        public static async Task<cLiamMsTeamsTeam> Load(cLiamProviderMsTeams Provider, string UID)
        {
            System.Reflection.MethodBase CM = System.Reflection.MethodInfo.GetCurrentMethod();
            cLogManager.LogMethodBegin(CM);
            try
            {
                string[] arrIDs = UID.Split('|');
                if (arrIDs.Length != 1) return null;
                string TeamID = cLiamProviderMsTeams.getUidItem(ref UID);
 
                // An unknown group yields null rather than a team with empty data.
                cMsGraphResultGroup MsTeam = await Provider.MsSharepoint.RequestGroupInfoAsync(TeamID);
                if (MsTeam == null) return null;

                return new cLiamMsTeamsTeam(Provider, MsTeam);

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

        #region Permissions

        #region GetOwnersAsync()
        /// <summary>
        /// Owners come from the group owner list. The license check happens inside GetMembersAsync.
        /// </summary>
        public override async Task<List<cLiamUserInfo>> GetOwnersAsync()
        {
            MethodBase CM = System.Reflection.MethodInfo.GetCurrentMethod();
            cLogManager.LogMethodBegin(CM);
            try
            {
                return await this.GetMembersAsync(true);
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
        /// The owners flag chooses between the group's owner list and its member list. Each Graph
        /// user is copied into a cLiamUserInfo with SID left null. Returns null on a license
        /// failure, a missing Graph helper or a null list.
        /// </summary>
        private async Task<List<cLiamUserInfo>> GetMembersAsync(bool owners)
        {
            System.Reflection.MethodBase CM = System.Reflection.MethodInfo.GetCurrentMethod();
            cLogManager.LogMethodBegin(CM);
            try
            {
                if (!cLORDALIXLicenseM42ESM.Instance.IsValid || !cLORDALIXLicenseM42ESM.Instance.Modules.ContainsKey(LiamInitializer.msTeamsModuleId))
                {
                    cLogManager.LogEntry("Error: License not valid", LogLevels.Error);
                    return null;
                }

                cMsGraphSharepoint SP = Provider?.MsSharepoint;
                if (SP == null)
                {
                    cLogManager.LogEntry("Could not get Sharepoint class from Provider for Team '" + this.TechnicalName + "'", LogLevels.Warning);
                    return null;
                }

                cMsGraphCollectionUsers lstMembers;
                if (owners)
                    lstMembers = await MsTeam.GetOwnersAsync(SP);
                else
                    lstMembers = await MsTeam.GetMembersAsync(SP);
                if (lstMembers == null)
                {
                    cLogManager.LogEntry("Could not get owner list for Team '" + this.TechnicalName + "'", LogLevels.Warning);
                    return null;
                }
                List<cLiamUserInfo> RetVal = new List<cLiamUserInfo>(lstMembers.Count);

                // The same message is logged for member lists, because this code is shared by both
                // cases.
                cLogManager.LogEntry(String.Format("Owners for Team found: {0}", lstMembers.Count), LogLevels.Debug);
                foreach (cMsGraphResultUser MemberEntry in lstMembers.Values)
                {
                    cLiamUserInfo User = new cLiamUserInfo()
                    {
                        DisplayName = MemberEntry.DisplayName,
                        GivenName = MemberEntry.GivenName,
                        SurName = MemberEntry.SurName,
                        UserPrincipalName = MemberEntry.UserPrincipalName,
                        EMail = MemberEntry.EMail,
                        SID = null,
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
        #endregion

        #region GetPermissionsAsync
        /// <summary>
        /// Builds owner entries first with role Owner, then member entries with role Write. A user
        /// returned in both lists gets two entries, one for each role.
        /// </summary>
        public async override Task<List<cLiamPermissionInfo>> GetPermissionsAsync(bool force = false)
        {
            System.Reflection.MethodBase CM = System.Reflection.MethodInfo.GetCurrentMethod();
            cLogManager.LogMethodBegin(CM);
            try
            {
                if (!cLORDALIXLicenseM42ESM.Instance.IsValid || !cLORDALIXLicenseM42ESM.Instance.Modules.ContainsKey(LiamInitializer.msTeamsModuleId))
                {
                    cLogManager.LogEntry("Error: License not valid", LogLevels.Error);
                    return null;
                }
                List<cLiamPermissionInfo> RetVal = new List<cLiamPermissionInfo>();
                List<cLiamUserInfo> owners = await this.GetOwnersAsync();
                foreach (cLiamUserInfo owner in owners)
                {
                    cLiamPermissionInfo permission = new cLiamPermissionInfo()
                    {
                        User = owner,
                        AccessRole = eLiamAccessRoles.Owner
                    };
                    RetVal.Add(permission);
                }

                List<cLiamUserInfo> members = await this.GetMembersAsync(false);
                foreach (cLiamUserInfo member in members)
                {
                    cLiamPermissionInfo permission = new cLiamPermissionInfo()
                    {
                        User = member,
                        AccessRole = eLiamAccessRoles.Write
                    };
                    RetVal.Add(permission);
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
        #endregion

        #region GrantPermissionAsync / RevokePermissionsAsync
        /// <summary>
        /// The license check runs before the try block, so a failure there returns null without
        /// logging the method end. A Read request is a no-op and returns a fresh result without
        /// changing the group.
        /// </summary>
        public async override Task<cLiamPermissionResult> GrantPermissionAsync(cLiamUserInfo User, eLiamAccessRoles Role)
        {
            MethodBase CM = MethodInfo.GetCurrentMethod();
            cLogManager.LogMethodBegin(CM);
            if (!cLORDALIXLicenseM42ESM.Instance.IsValid || !cLORDALIXLicenseM42ESM.Instance.Modules.ContainsKey(LiamInitializer.msTeamsModuleId))
            {
                cLogManager.LogEntry("Error: License not valid", LogLevels.Error);
                return null;
            }
            cLiamPermissionResult result = new cLiamPermissionResult();
            if (Role == eLiamAccessRoles.Read)
            {
                return result;
            }
            try
            {
                cMsGraphResultUser UserInfo = await this.Provider.MsSharepoint.RequestUserInfoAsync(User.UserPrincipalName);
                // The user is looked up by UPN, and its Graph ID is required for the membership
                // calls.
                if (String.IsNullOrEmpty(UserInfo?.ID))
                {
                    cLogManager.LogEntry("Could not find user " + User.UserPrincipalName, LogLevels.Error);
                    return null;
                }

                // The user is always added as a member first. For Owner, the second call's outcome
                // replaces the first, so result.Valid reflects only the owner add.
                bool retVal = await this.Provider.MsSharepoint.AddGroupMembership(MsTeam, false, UserInfo);
                if (Role == eLiamAccessRoles.Owner) //only promote to owner if needed
                    retVal = await this.Provider.MsSharepoint.AddGroupMembership(MsTeam, true, UserInfo);

                // If an exception occurs before this point, the catch logs it and the result is
                // returned with Valid never set here.
                result.Valid = retVal;
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
            }
            finally
            {
                cLogManager.LogMethodEnd(CM);
            }
            return result;
        }

        /// <summary>
        /// Read and unknown roles return false with no change. The user must resolve to an ODataId
        /// before any membership is removed.
        /// </summary>
        public async override Task<bool> RevokePermissionAsync(cLiamUserInfo User, eLiamAccessRoles Role)
        {
            MethodBase CM = System.Reflection.MethodInfo.GetCurrentMethod();
            cLogManager.LogMethodBegin(CM);
            if (!cLORDALIXLicenseM42ESM.Instance.IsValid || !cLORDALIXLicenseM42ESM.Instance.Modules.ContainsKey(LiamInitializer.msTeamsModuleId))
            {
                cLogManager.LogEntry("Error: License not valid", LogLevels.Error);
                return false;
            }
            if (Role == eLiamAccessRoles.Read)
            {
                return false;
            }
            try
            {
                cMsGraphResultUser UserInfo = await this.Provider.MsSharepoint.RequestUserInfoAsync(User.UserPrincipalName);
                if (String.IsNullOrEmpty(UserInfo?.ODataId))
                {
                    cLogManager.LogEntry("Could not find user " + User.UserPrincipalName, LogLevels.Error);
                    return false;
                }
                bool retVal = false;
                if (Role == eLiamAccessRoles.Owner)
                {
                    retVal = await this.Provider.MsSharepoint.DeleteGroupMembership(MsTeam, true, UserInfo);
                    // Using &= runs both removals and reports true only if the owner removal and
                    // the member removal both succeed.
                    retVal &= await this.Provider.MsSharepoint.DeleteGroupMembership(MsTeam, false, UserInfo);
                }
                if (Role == eLiamAccessRoles.Write)
                {
                    // The owner list is queried for just this user's ID. For example, revoking
                    // Write from a user who is also an owner returns a non-empty list, so nothing
                    // is removed and the method returns false.
                    cMsGraphCollectionUsers owners = await this.Provider.MsSharepoint.RequestGroupOwnersAsync(MsTeam.ID, UserInfo.ID);
                    if (owners == null || owners.Count == 0) //delete member only if not owner
                    {
                        retVal = await this.Provider.MsSharepoint.DeleteGroupMembership(MsTeam, false, UserInfo);
                    }
                }
               
                return retVal;
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
            }
            finally
            {
                cLogManager.LogMethodEnd(CM);
            }
            return false;
        }

        #endregion
        #endregion
    }
}
namespace LORDALIX.LIAM
{
    /// <summary>
    /// Second-level data area for one channel; it does not set SupportsOwners or
    /// SupportsPermissions.
    /// </summary>
    public class cLiamMsTeamsChannel : cLiamDataAreaBase
    {
        public readonly cLiamProviderMsTeams Provider = null;
        /// <summary>
        /// Graph channel object; RootFolder and its Folders are resolved on first use and then
        /// cached on it.
        /// </summary>
        public readonly cMsGraphResultChannel MsChannel = null;

        #region Construction / Creation
        /// <summary>
        /// An explicit TeamUID takes precedence over Team.UID, and "*" is used when neither is
        /// given. For example, channel "c1" in team "t1" gets UID "c1 | t1". Load passes a null
        /// Team, so ParentUID stays unset in that case.
        /// </summary>
        public cLiamMsTeamsChannel(cLiamProviderMsTeams Provider, cLiamMsTeamsTeam Team, cMsGraphResultChannel MsChannel, string TeamUID = null) : base(Provider)
		{
            this.Provider = Provider;
            this.MsChannel = MsChannel;

			// DataAreaInfo
			this.TechnicalName = getUID(this.MsChannel.ID, TeamUID ?? Team?.UID ?? "*");
			this.DisplayName = this.MsChannel.DisplayName;
			this.Level = 1;
			this.UID = getUID(this.MsChannel.ID, TeamUID ?? Team?.UID ?? "*");
            if(Team != null) this.ParentUID = Team.UID;
            this.DataType = eLiamDataAreaTypes.MsTeamsChannel;
		}
		/// <summary>
		/// The separator contains spaces around the pipe; Load splits on the bare '|' character.
		/// </summary>
		internal static string getUID(string ChannelID, string TeamUID)
		{
			return ChannelID + " | " + TeamUID;
		}

		#endregion

		#region getChildrenAsync()
		/// <summary>
		/// Resolves the root folder and then its subfolders, each lazily and only once. The regex
		/// filter is applied to the folders, and deeper levels come from getChildrenFromListAsync.
		/// The provider's private-channel switch is not consulted here.
		/// </summary>
		public override async Task<List<cLiamDataAreaBase>> getChildrenAsync(int Depth = -1)
		{
			System.Reflection.MethodBase CM = System.Reflection.MethodInfo.GetCurrentMethod();
			cLogManager.LogMethodBegin(CM);
			try
			{
                if (!cLORDALIXLicenseM42ESM.Instance.IsValid || !cLORDALIXLicenseM42ESM.Instance.Modules.ContainsKey(LiamInitializer.msTeamsModuleId))
                {
                    cLogManager.LogEntry("Error: License not valid", LogLevels.Error);
                    return null;
                }
				if (this.MsChannel == null) return null;

                string RegExFilter = this.Provider?.DataAreaRegEx;
                cMsGraphSharepoint SP = this.Provider?.MsSharepoint;

				// Get root folder and its folders, if not yet done...
				if (this.MsChannel.RootFolder == null)
				{
					if ((SP == null) || (!await MsChannel.ResolveRootFolder(SP))) return null;
				}

				// This is checked separately because a cached root folder may not have its Folders
				// resolved yet.
				if (this.MsChannel.RootFolder.Folders == null)
				{
					if ((SP == null) || (!await this.MsChannel.RootFolder.ResolveFolders(SP))) return null;
				}

				// Create list of folders
				List<cLiamDataAreaBase> DataAreas = new List<cLiamDataAreaBase>();

				foreach (cMsGraphResultFileObject Entry in MsChannel.RootFolder.Folders.Values)
				{

                    // Check for filter
                    if ((!String.IsNullOrEmpty(RegExFilter)) && (!Regex.Match(Entry.DisplayName, RegExFilter).Success)) continue;

 		            // Each folder data area keeps this channel as its parent.
 		            cLiamMsTeamsFolder DA = new cLiamMsTeamsFolder(this, Entry);
					DataAreas.Add(DA);
				}

				// Deep search?
				DataAreas.AddRange(await cLiamDataAreaBase.getChildrenFromListAsync(DataAreas, Depth));

				return DataAreas;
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
        #endregion

        /// <summary>
        /// Expects exactly one '|', giving two parts. getUidItem is called twice on the same ref
        /// string, first for the channel ID and then for the team ID, matching the order getUID
        /// writes them.
        /// </summary>
        public static async Task<cLiamMsTeamsChannel> Load(cLiamProviderMsTeams Provider, string UID)
        {
            System.Reflection.MethodBase CM = System.Reflection.MethodInfo.GetCurrentMethod();
            cLogManager.LogMethodBegin(CM);
            try
            {
                string[] arrIDs = UID.Split('|');
                if (arrIDs.Length != 2) return null;
                string ChannelID = cLiamProviderMsTeams.getUidItem(ref UID);
                string TeamID = cLiamProviderMsTeams.getUidItem(ref UID);

                // The third argument is passed as null.
                cMsGraphResultChannel MsChannel = await Provider.MsSharepoint.RequestChannelInfo(TeamID, ChannelID, null);
                if (MsChannel == null) return null;

                // Only the team ID is passed, so no team object is loaded and the channel's
                // ParentUID remains unset.
                return new cLiamMsTeamsChannel(Provider, null, MsChannel, TeamID);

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
