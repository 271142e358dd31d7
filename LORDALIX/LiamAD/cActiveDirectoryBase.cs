using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using LORDALIX.Logging;

namespace LiamAD
{
	/// <summary>
	/// Where and as whom the directory is logged on to: Domain is the directory host, and
	/// TargetGroupPath the distinguished name below which groups are listed.
	/// </summary>
	public class cADLogonInfo
	{
		public string Domain { get; set; }
		public string User { get; set; }
		public string UserSecret { get; set; }
		public string TargetGroupPath { get; set; }
	}

	/// <summary>
	/// The directory access that the AD, NTFS and Exchange providers share: the logon, the group
	/// list below the group path, group members and the managers of a group.
	/// </summary>
	public class cActiveDirectoryBase
	{
		/// <summary>The group path, bound with the logon's credentials.</summary>
		public DirectoryEntry directoryEntry = null;
		/// <summary>The domain context of the logon; null until a logon succeeded.</summary>
		public PrincipalContext adContext = null;

		private cADLogonInfo logonInfo = null;

		public class cADResultBase
		{
			public string ID { get; set; }
			public string Path { get; set; }
			public string DisplayName { get; set; }
		}

		public class cSecurityGroupResult : cADResultBase
		{
			public string Description { get; set; }
			public GroupScope Scope { get; set; }
			public string ManagedBySID { get; set; }
		}

		public class cADUserResult : cADResultBase
		{
			public string UserPrincipalName { get; set; }
		}

		/// <summary>Results keyed by their SID.</summary>
		public class cADCollectionBase : Dictionary<string, cADResultBase>
		{
		}

		/// <summary>
		/// False when the directory refuses the credentials or cannot be reached; the context and
		/// the group path entry are kept only after a successful logon.
		/// </summary>
		public async Task<bool> LogonAsync(cADLogonInfo LogonInfo)
		{
			MethodBase CM = MethodBase.GetCurrentMethod();
			cLogManager.LogMethodBegin(CM);
			try
			{
				return await Task.Run(() =>
				{
					var Context = new PrincipalContext(ContextType.Domain, LogonInfo.Domain, LogonInfo.User, LogonInfo.UserSecret);
					if (!Context.ValidateCredentials(LogonInfo.User, LogonInfo.UserSecret))
					{
						cLogManager.LogEntry($"Directory logon to '{LogonInfo.Domain}' as '{LogonInfo.User}' refused", LogLevels.Error);
						return false;
					}
					logonInfo = LogonInfo;
					adContext = Context;
					directoryEntry = Entry(LogonInfo.TargetGroupPath);
					return true;
				});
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
		/// The groups below the group path that match the filter, given with or without its
		/// parentheses (e.g. "(cn=ACL_*)" or "memberOf=CN=..."); null when the search fails.
		/// </summary>
		public async Task<cADCollectionBase> RequestSecurityGroupsListAsync(string Filter)
		{
			MethodBase CM = MethodBase.GetCurrentMethod();
			cLogManager.LogMethodBegin(CM);
			try
			{
				string Condition = (Filter ?? string.Empty).Trim();
				if (Condition.Length > 0 && !Condition.StartsWith("("))
					Condition = "(" + Condition + ")";
				return await Task.Run(() => Search(directoryEntry, "(&(objectClass=group)" + Condition + ")"));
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

		/// <summary>The direct members of the group with this SID; null when there is no such group.</summary>
		public async Task<cADCollectionBase> GetMembersAsync(string GroupSID)
		{
			MethodBase CM = MethodBase.GetCurrentMethod();
			cLogManager.LogMethodBegin(CM);
			try
			{
				return await Task.Run(() =>
				{
					string GroupDN = Search(Entry(string.Empty), "(&(objectClass=group)(objectSid=" + SidFilterValue(GroupSID) + "))").Values.FirstOrDefault()?.Path;
					if (GroupDN == null)
					{
						cLogManager.LogEntry($"Group with SID '{GroupSID}' not found", LogLevels.Warning);
						return null;
					}
					return Members(GroupDN);
				});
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
		/// The members of the group that manages the group at this DN, or the managing user
		/// itself; empty when the group has no manager.
		/// </summary>
		public async Task<cADCollectionBase> GetManagedByMembersAsync(string GroupDN)
		{
			MethodBase CM = MethodBase.GetCurrentMethod();
			cLogManager.LogMethodBegin(CM);
			try
			{
				return await Task.Run(() =>
				{
					var RetVal = new cADCollectionBase();
					if (!(Entry(GroupDN).Properties["managedBy"].Value is string ManagedBy))
						return RetVal;
					cADResultBase Manager = Search(Entry(ManagedBy), "(objectClass=*)").Values.FirstOrDefault();
					if (Manager is cSecurityGroupResult)
						return Members(ManagedBy);
					if (Manager != null)
						RetVal.Add(Manager.ID, Manager);
					return RetVal;
				});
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
		/// The explicit access rules of a folder with SIDs as identities; empty when they cannot be
		/// read (Mono on Linux reads no NTFS access lists).
		/// </summary>
		public AuthorizationRuleCollection GetAccessControlList(string Path)
		{
			try
			{
				return new DirectoryInfo(Path).GetAccessControl(AccessControlSections.Access).GetAccessRules(true, false, typeof(SecurityIdentifier));
			}
			catch (Exception E)
			{
				cLogManager.LogException(E);
				return new AuthorizationRuleCollection();
			}
		}

		private DirectoryEntry Entry(string DN)
		{
			return new DirectoryEntry("LDAP://" + logonInfo.Domain + "/" + DN, logonInfo.User, logonInfo.UserSecret, AuthenticationTypes.Secure | AuthenticationTypes.Sealing);
		}

		private cADCollectionBase Members(string GroupDN)
		{
			return Search(Entry(string.Empty), "(memberOf=" + Escape(GroupDN) + ")");
		}

		/// <summary>Groups become cSecurityGroupResult, every other object with a SID cADUserResult.</summary>
		private cADCollectionBase Search(DirectoryEntry Root, string Filter)
		{
			var RetVal = new cADCollectionBase();
			using (var Searcher = new DirectorySearcher(Root) { Filter = Filter, PageSize = 1000 })
			{
				foreach (SearchResult Found in Searcher.FindAll())
				{
					ResultPropertyCollection Properties = Found.Properties;
					if (Properties["objectSid"].Count == 0)
						continue;
					string Text(string Name) => Properties[Name].Count > 0 ? Properties[Name][0].ToString() : null;
					string ID = new SecurityIdentifier((byte[])Properties["objectSid"][0], 0).Value;
					string DisplayName = Text("displayName") ?? Text("name");
					if (!Properties["objectClass"].Cast<object>().Any(c => string.Equals(c.ToString(), "group", StringComparison.OrdinalIgnoreCase)))
					{
						RetVal[ID] = new cADUserResult { ID = ID, Path = Text("distinguishedName"), DisplayName = DisplayName, UserPrincipalName = Text("userPrincipalName") };
						continue;
					}
					int.TryParse(Text("groupType"), out int GroupType);
					string ManagedBy = Text("managedBy");
					RetVal[ID] = new cSecurityGroupResult
					{
						ID = ID,
						Path = Text("distinguishedName"),
						DisplayName = DisplayName,
						Description = Text("description"),
						// groupType scope bits: 0x2 global, 0x4 domain local, 0x8 universal
						Scope = (GroupType & 0x2) != 0 ? GroupScope.Global : (GroupType & 0x8) != 0 ? GroupScope.Universal : GroupScope.Local,
						ManagedBySID = ManagedBy == null ? null : new SecurityIdentifier((byte[])Entry(ManagedBy).Properties["objectSid"].Value, 0).Value
					};
				}
			}
			return RetVal;
		}

		private static string SidFilterValue(string Sid)
		{
			var Identifier = new SecurityIdentifier(Sid);
			var Bytes = new byte[Identifier.BinaryLength];
			Identifier.GetBinaryForm(Bytes, 0);
			return string.Concat(Bytes.Select(b => "\\" + b.ToString("x2")));
		}

		private static string Escape(string Value)
		{
			var RetVal = new StringBuilder();
			foreach (char c in Value)
			{
				if (c == '\\' || c == '*' || c == '(' || c == ')' || c == '\0')
					RetVal.AppendFormat("\\{0:x2}", (int)c);
				else
					RetVal.Append(c);
			}
			return RetVal.ToString();
		}
	}
}
