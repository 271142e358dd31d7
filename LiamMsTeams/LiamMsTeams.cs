/*
 * Connects a LIAM provider to Microsoft Teams through Microsoft Graph: it checks the license, logs
 * on with the configured tenant and client credentials, and verifies that the access token carries
 * every required Graph permission. Data areas are then listed as teams (optionally followed by
 * their channels) or loaded from a pipe-separated UID. Each public operation records a failure
 * message in a shared field, which GetLastErrorMessage reports and which falls back to the Graph
 * client's own message. Logon must succeed before listing, which getDataAreasAsync ensures itself.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using LORDALIX.Logging;
using LORDALIX.Matrix42.ServerInfo;
using LORDALIX.MsGraph;
using LORDALIX.LIAM; 
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Text;

namespace LORDALIX.LIAM
{
	/// <summary>
	/// main entry of LIAM provider
	/// </summary>
	public static class LiamInitializer
	{
		/// <summary>
		/// Module key that both LogonAsync and LoadDataArea look up in the license's module list;
		/// without it both refuse to work.
		/// </summary>
		public static Guid msTeamsModuleId = new Guid("2591832a-1b25-ec11-6985-00155d300101");

		/// <summary>
		/// provide LIAM configuration and create main provider class instance
		/// </summary>
		public static cLiamProviderBase CreateInstance(cLiamConfiguration LiamConfiguration, cLiamProviderData ProviderData)
		{
			return new cLiamProviderMsTeams(LiamConfiguration, ProviderData);
		}
	}

    /// <summary>
    /// LIAM ms teams class
    /// </summary>
    public class cLiamProviderMsTeams : cLiamProviderBase
    {
		// https://learn.microsoft.com/en-us/microsoftteams/user-naming

		public const string allowedMailNickNameCharacter =  "[^A-Za-z0-9!#$%&'*+\\-/=?^_`{|}~]";

		/// <summary>
		/// One Graph client per provider instance; its logon state and token are reused by every
		/// later call on this provider.
		/// </summary>
		readonly public MsGraph.cMsGraphSharepoint MsSharepoint = new MsGraph.cMsGraphSharepoint(new MsGraph.cMsGraphBase());
		/// <summary>
		/// Holds null rather than blank text, so GetLastErrorMessage can fall back to the Graph
		/// client's message.
		/// </summary>
		string lastErrorMessage = null;

        //-----------------------------------------------
        public cLiamProviderMsTeams(cLiamConfiguration LiamConfiguration, cLiamProviderData ProviderData) : base(LiamConfiguration, ProviderData)
        {
            // Only "true" (any case) or "1" enables the option; a missing key or any other value
            // yields false, replacing the field's initial true.
            WithoutPrivateChannels = base.AdditionalConfiguration.ContainsKey("WithoutPrivateChannels") ? (base.AdditionalConfiguration["WithoutPrivateChannels"].ToLower()=="true" || base.AdditionalConfiguration["WithoutPrivateChannels"] == "1") : false;
        }

        public readonly bool WithoutPrivateChannels = true;

        //-----------------------------------------------
        public override async Task<bool> LogonAsync()
		{
			// Passes force = true, so calls through the base-class entry point always perform a
			// fresh logon.
			return await LogonAsync(true);
		}

		/// <summary>
		/// log on to system
		/// </summary>
		/// <returns></returns>
		public async Task<bool> LogonAsync(bool force = false )
		{
			// The license is checked before the cached online shortcut, so an invalid license
			// fails even while a session exists.
			if (!cLORDALIXLicenseM42ESM.Instance.IsValid || !cLORDALIXLicenseM42ESM.Instance.Modules.ContainsKey(LiamInitializer.msTeamsModuleId))
			{
				cLogManager.LogEntry("Error: License not valid", LogLevels.Error);
				SetLastError("License not valid");
				return false;
			}

			// Reuses an existing session, but still re-checks the permissions in the current
			// token.
			if (!force && MsSharepoint.Base.IsOnline)
			{
				if (!EnsureGraphPermissions(MsSharepoint.Base?.AccessToken))
				{
					return false;
				}
				SetLastError(null);
				return true;
			}
			MethodBase CM = MethodBase.GetCurrentMethod();
			cLogManager.LogMethodBegin(CM);
			try
			{
				cMsGraphLogonInfo LI = new cMsGraphLogonInfo()
				{
					Tenant = Domain,
					ClientID = Credential?.Identification,
					ClientSecret = Credential?.Secret
				};

				bool RetVal = await MsSharepoint.Base.LogonAsync(LI);
				if (!RetVal)
				{
					// The local fallback text is used only when the Graph client reports no
					// message.
					SetLastError(MsSharepoint.Base?.LastErrorMessage ?? "MsTeams Logon fehlgeschlagen");
					return false;
				}

				if (!EnsureGraphPermissions(MsSharepoint.Base?.AccessToken))
				{
					return false;
				}

				SetLastError(null);
				return RetVal;
			}
			catch (Exception E)
			{
				cLogManager.LogException(E, LogLevels.Error);
				SetLastError(E.Message);
			}
			finally
			{
				cLogManager.LogMethodEnd(CM);
			}

			// Reached only after an exception, so a failure always leaves a message behind.
			if (string.IsNullOrWhiteSpace(lastErrorMessage))
			{
				SetLastError("MsTeams Logon fehlgeschlagen");
			}
			return false;
		}


		//-----------------------------------------------
		public override async Task<List<cLiamDataAreaBase>> getDataAreasAsync(int Depth = -1)
		{
			MethodBase CM = MethodBase.GetCurrentMethod();
			cLogManager.LogMethodBegin(CM);

			try
			{
				// A non-forced logon keeps an existing session instead of re-authenticating on
				// every listing.
				if (!await LogonAsync(false))
					return null;

				List<cLiamDataAreaBase> DataAreas = new List<cLiamDataAreaBase>();

				cMsGraphCollectionGroups DAL = await MsSharepoint.RequestTeamsListAsync();
                if (DAL == null)
                {
					SetLastError(MsSharepoint.Base?.LastErrorMessage ?? "Konnte Teams-Liste nicht abrufen");
					return null;
				}

				foreach (var Entry in DAL)
				{
					// An empty DataAreaRegEx means no filter; otherwise the collection key must
					// match somewhere, since Regex.Match is not anchored.
					if (!string.IsNullOrEmpty(DataAreaRegEx) && !Regex.Match(Entry.Key, DataAreaRegEx).Success)
						continue;


					cMsGraphResultGroup MsTeam = await MsSharepoint.RequestGroupInfoAsync(Entry.Value);
					if (MsTeam == null)
					{
						SetLastError(MsSharepoint.Base?.LastErrorMessage ?? $"Konnte Team-Informationen für '{Entry.Key}' nicht abrufen");
						// A team whose details cannot be read is skipped, and the listing
						// continues with the remaining teams.
						continue;
					}

					cLiamMsTeamsTeam Team = new cLiamMsTeamsTeam(this, MsTeam);
					DataAreas.Add(Team);
				}

				// Recursively load channels, when depth is greater 0 (not unlimited)
				if (Depth > 0)
				{
					// Create list with child object
					List<cLiamDataAreaBase> allChilds = new List<cLiamDataAreaBase>();

					// Any positive Depth adds a single level: every channel of every team is
					// appended after all teams, and no folders are added; the default of -1
					// returns teams only.
					foreach (var Entry in DataAreas)
					{
						// Recursiv call add get all child object from this entry
						List<cLiamDataAreaBase> entryChilds = await (Entry as cLiamMsTeamsTeam).getChannels(OnlyPrivate: false);

						if (entryChilds != null && entryChilds.Count>0)
						{
							// Add all childs to the list

							allChilds.AddRange(entryChilds);
						}

					}

					// Add all childs to the DataAreas list
					DataAreas.AddRange(allChilds);
				}

				// A completed listing resets the stored error.
				SetLastError(null);
				return DataAreas;
            }
			catch (Exception E)
			{
				cLogManager.LogException(E, LogLevels.Error);
				SetLastError(E.Message);
            }
            finally
            {
				cLogManager.LogMethodEnd(CM);
            }
			return null;
			
		}

		/// <summary>
		/// All of these 11 permissions must be present; one missing entry makes
		/// EnsureGraphPermissions fail and names it in the error.
		/// </summary>
		private static readonly string[] RequiredGraphRoles = new[]
		{
			"Application.Read.All",
			"Channel.ReadBasic.All",
			"Directory.Read.All",
			"Files.ReadWrite.All",
			"Group.ReadWrite.All",
			"GroupMember.Read.All",
			"GroupMember.ReadWrite.All",
			"Team.Create",
			"Team.ReadBasic.All",
			"TeamSettings.Read.All",
			"User.Read.All"
		};

		/// <summary>
		/// Decodes the token's middle (payload) segment to read its claims, takes application roles
		/// or, if there are none, delegated scopes, and compares them case-insensitively against
		/// RequiredGraphRoles.
		/// </summary>
		private bool EnsureGraphPermissions(string accessToken)
		{
			if (string.IsNullOrWhiteSpace(accessToken))
			{
				SetLastError("Kein Access Token für Berechtigungsprüfung verfügbar");
				return false;
			}

			try
			{
				string[] tokenParts = accessToken.Split('.');
				if (tokenParts.Length < 2)
				{
					SetLastError("Ungültiges Access Token");
					return false;
				}

				string payloadSegment = tokenParts[1];
				// Converts base64url to standard base64, which Convert.FromBase64String requires.
				payloadSegment = payloadSegment.Replace('-', '+').Replace('_', '/');
				// Restores the stripped padding: a 22-character segment (22 % 4 = 2) gets "==" to
				// reach 24. A remainder of 1 is not valid base64 and makes the decode throw, which
				// the catch reports.
				switch (payloadSegment.Length % 4)
				{
					case 2:
						payloadSegment += "==";
						break;
					case 3:
						payloadSegment += "=";
						break;
				}

				byte[] payloadBytes = Convert.FromBase64String(payloadSegment);
				string payloadJson = Encoding.UTF8.GetString(payloadBytes);
				JObject payload = JsonConvert.DeserializeObject<JObject>(payloadJson);
				if (payload == null)
				{
					SetLastError("Token-Payload konnte nicht gelesen werden");
					return false;
				}

				HashSet<string> granted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

				if (payload.TryGetValue("roles", out JToken rolesToken) && rolesToken is JArray roles)
				{
					foreach (string role in roles.Values<string>())
					{
						if (!string.IsNullOrWhiteSpace(role))
						{
							granted.Add(role);
						}
					}
				}

				// Scopes are read only when no roles were found, so a token carrying both is
				// judged by its roles alone.
				if (!granted.Any() && payload.TryGetValue("scp", out JToken scopesToken))
				{
					string scopeValue = scopesToken.Value<string>() ?? string.Empty;
					foreach (string scope in scopeValue.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
					{
						granted.Add(scope);
					}
				}

				List<string> missing = RequiredGraphRoles.Where(required => !granted.Contains(required)).ToList();
				if (missing.Count > 0)
				{
					SetLastError("Fehlende Graph-Berechtigungen: " + string.Join(", ", missing));
					return false;
				}

				return true;
			}
			catch (Exception ex)
			{
				SetLastError("Berechtigungsprüfung fehlgeschlagen: " + ex.Message);
				return false;
			}
		}

		//-----------------------------------------------
		public override async Task<cLiamDataAreaBase> LoadDataArea(string UID)
		{
			MethodBase CM = MethodBase.GetCurrentMethod();
			cLogManager.LogMethodBegin(CM);

			try
			{
				if (!cLORDALIXLicenseM42ESM.Instance.IsValid || !cLORDALIXLicenseM42ESM.Instance.Modules.ContainsKey(LiamInitializer.msTeamsModuleId))
				{
					cLogManager.LogEntry("Error: License not valid", LogLevels.Error);
					return null;
				}

				// The number of pipe-separated parts selects the kind: "a" loads a team, "a|b" a
				// channel, "a|b|c|d" a folder. An empty UID counts as one part, and three or five
				// or more parts fall through to return null.
				string[] lstIds = UID.Split('|');

				switch (lstIds.Length)
				{
					// This is a Folder: Load the given folder
					case 4:
						{
							return await cLiamMsTeamsFolder.Load(this, UID);
						}
					
					// This is a channel: Load the given channel
					case 2:
						{
							return await cLiamMsTeamsChannel.Load(this, UID);
						}
					// This is a team: Load the given team
					case 1:
						{
							return await cLiamMsTeamsTeam.Load(this, UID);
						}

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

			return null;
		}

		
		//-----------------------------------------------
		// Pasre one item from combined UID
		// Items are separated with |
		public static string getUidItem(ref string UID)
		{
			// Takes the text before the first '|', trims it and strips it plus the leading
			// whitespace of the rest from UID. Example: "a | b|c" returns "a" and leaves "b|c".
			// Without a separator the whole remaining UID is returned untrimmed and UID becomes
			// "". For a null UID, the exception is swallowed, null is returned and UID becomes "".
			try
			{
				int IsepIdx = UID.IndexOf('|');
				if (IsepIdx >= 0)
				{
					string Result = UID.Substring(0, IsepIdx);

					// Remove parsed string from the source string
					UID = UID.Remove(0, IsepIdx + 1);

					// remove leading whitespaces from the rest
					UID = UID.TrimStart();

					// remove whitespaces and return
					return Result.Trim();
				}
			}
			catch { }
			string LastItem = UID;
			UID = "";
			return LastItem;
		}

		public static cMsGraphResultPermission.ePermissionRole getMsGraphRole(eLiamAccessRoles LiamRole)
		{
			switch (LiamRole)
			{
				case eLiamAccessRoles.Read: return cMsGraphResultPermission.ePermissionRole.read;
				case eLiamAccessRoles.Owner: return cMsGraphResultPermission.ePermissionRole.owner;
				// Any role other than reader and owner is mapped to write, and getLiamRole maps
				// every non-read, non-owner Graph role back to Write, so the two mappings
				// round-trip only for Read, Owner and Write.
				default: return cMsGraphResultPermission.ePermissionRole.write;
			}
		}
		public static eLiamAccessRoles getLiamRole(cMsGraphResultPermission.ePermissionRole MsGraphRole)
		{
			switch (MsGraphRole)
			{
				case cMsGraphResultPermission.ePermissionRole.read: return eLiamAccessRoles.Read;
				case cMsGraphResultPermission.ePermissionRole.owner: return eLiamAccessRoles.Owner;
				default: return eLiamAccessRoles.Write;
			}
		}


		//-----------------------------------------------
		public override Task<List<cLiamDataAreaBase>> getSecurityGroupsAsync(string groupFilter)
		{
			// This provider offers no security groups; callers receive a completed task with a
			// null list.
			return Task.FromResult<List<cLiamDataAreaBase>>(null);
		}


        //-----------------------------------------------
        public override string GetLastErrorMessage()
        {
			// A locally stored message takes precedence over the Graph client's, and an empty
			// string is returned when neither exists.
			if (!string.IsNullOrWhiteSpace(lastErrorMessage))
				return lastErrorMessage;

			return MsSharepoint?.Base?.LastErrorMessage ?? string.Empty;
		}

		private void SetLastError(string message)
		{
			// Blank messages are stored as null, so passing null or whitespace clears the error.
			lastErrorMessage = string.IsNullOrWhiteSpace(message) ? null : message;
		}

		/// <summary>
		/// visibility and partsToClone are cast straight to the request's enum types, so callers
		/// must pass their numeric values. The mail nickname is the name with every character
		/// outside the allowed set removed, for example "Sales &amp; Ops" becomes "Sales&amp;Ops".
		/// </summary>
		public async Task<cMsGraphResultBase> cloneTeam(string teamId, string name, string description, int visibility, int partsToClone, string additionalMembers, string additionalOwners)
		{
			MsGraph.cMsGraphSharepoint.CloneTeamRequest request = new MsGraph.cMsGraphSharepoint.CloneTeamRequest
			{
				DisplayName = name,
				Visibility = (MsGraph.cMsGraphSharepoint.CloneTeamRequest.TeamVisibilityType)visibility,
				MailNickname = Regex.Replace(name, allowedMailNickNameCharacter, ""),
				Description = description

			};
			// The parts to clone are passed through SetClonableParts, which is called after the
			// request has been built.
			request.SetClonableParts((MsGraph.cMsGraphSharepoint.CloneTeamRequest.ClonableTeamParts)partsToClone);

			return await MsSharepoint.CloneTeam(teamId, request);
		}
    }
}
