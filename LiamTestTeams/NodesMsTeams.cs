/*
 * Builds the lazily resolved tree shown for a group: the group node lists its channels, each
 * channel lists its root folder's subfolders, and each folder level starts with a "Permissions"
 * node whose children are single permission grants. Every node holds the shared root node and
 * sends all remote requests through Root.MsSharepoint, whose Base.LastErrorMessage supplies
 * getLastError. ResolveAsync fills in missing data on the underlying result objects in place and
 * returns freshly built child nodes. Failure gives null for group and folder nodes but an empty
 * list for channel nodes. Adding and removing permissions goes from the permission nodes to the
 * result objects.
 */
using LORDALIX.Logging;
using LORDALIX.LIAM;
using LORDALIX.MsGraph;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace LiamTestTeams
{
	#region cMsTeamsGroup

	/// <summary>
	/// Node for one group; the children are channel nodes, with no permission list at this level.
	/// </summary>
	public class TreeNodeMsTeamsGroup : TreeNodeBase
	{
		/// <summary>
		/// Copied from the group at construction so the group can be requested again by ID even
		/// after Group has been replaced.
		/// </summary>
		public string ID = null;
		public TreeNodeMsTeamsRoot Root = null;
		public cMsGraphResultGroup Group = null;

		public TreeNodeMsTeamsGroup(TreeNodeMsTeamsRoot Root, cMsGraphResultGroup MsGroup)
		{
			this.Root = Root;
			ID = MsGroup.ID;
			Group = MsGroup;
		}
		public override string ToString()
		{
			if (Group == null) return "";
			return Group.DisplayName;
		}
		public override bool IsResolved()
		{
			// Only the channel list counts here; a group with channels but an unresolved drive
			// still reports itself as resolved.
			if (Group == null) return false;
			if (Group.Channels == null) return false;
			return true;
		}
		public override string GetInfoText()
		{
			if (Group == null) return "";
			string RetVal = "Type: Group";
			RetVal += "\r\n\r\nDisplay name: " + Group.DisplayName;
			RetVal += "\r\nDescription: " + Group.Description;
			RetVal += "\r\nVisibility: " + Group.Visibility;
			RetVal += "\r\n\r\nID: " + Group.ID;
			RetVal += "\r\nSID: " + Group.SID;
			RetVal += "\r\nMail enabled: " + Group.MailEnabled;
			RetVal += "\r\nMail address: " + Group.MailAddress;
			if (Group.Drive != null)
			{
				RetVal += "\r\n\r\nDrive name: " + Group.Drive.DisplayName;
				RetVal += "\r\nDrive type: " + Group.Drive.DriveType;
				RetVal += "\r\nDrive ID: " + Group.Drive.ID;
				if (Group.Drive.Root != null)
				{
					RetVal += "\r\n\r\nRoot name: " + Group.Drive.Root.DisplayName;
					RetVal += "\r\nRoot ID: " + Group.Drive.Root.ID;
				}
			}
			return RetVal;
		}
		public override async Task<List<TreeNodeBase>> ResolveAsync(bool ResolveAlways = false)
		{
			// Re-requests the group when none is cached or a refresh is forced; a null reply
			// leaves Group null and ends resolution with null.
			if (Group == null | ResolveAlways) Group = await Root.MsSharepoint.RequestGroupInfoAsync(this.ID);
			if (Group == null) return null;
			// The drive must come before its root, and the root before its folders, so each step
			// returns null on failure instead of running into a null Drive or Root.
			if (Group.Drive == null) if (!await Group.ResolveDrive(Root.MsSharepoint)) return null;
			if (Group.Drive.Root == null) if (!await Group.Drive.ResolveRoot(Root.MsSharepoint)) return null;
			if (Group.Channels == null) if (!await Group.ResolveChannels(Root.MsSharepoint, false)) return null;
			// The result is ignored, so a failed folder lookup still yields the channel nodes.
			if (Group.Drive.Root.Folders == null) await Group.Drive.Root.ResolveFolders(Root.MsSharepoint);
			List<TreeNodeBase> RetVal = new List<TreeNodeBase>(Group.Channels.Count);
			// One channel node per entry of the channel dictionary, in its enumeration order.
			foreach (var Entry in Group.Channels.Values)
			{
				TreeNodeMsTeamsChannel Item = new TreeNodeMsTeamsChannel(this, Entry);
				RetVal.Add(Item);
			}
			return RetVal;
		}

		public override int ImageIndex() { return 0; }

		public override object GetJsonObject()
		{ return Group?.Result; }

		public override string getLastError() { return Root?.MsSharepoint?.Base?.LastErrorMessage ?? ""; }
	}

	#endregion
	#region cMsTeamsFolder

	/// <summary>
	/// Node for one folder; Root is passed down unchanged from the channel or parent folder that
	/// created it.
	/// </summary>
	public class TreeNodeMsTeamsFolder : TreeNodeBase
	{
		public TreeNodeMsTeamsRoot Root = null;
		public cMsGraphResultFileObject Folder = null;

		public TreeNodeMsTeamsFolder(TreeNodeMsTeamsRoot Root, TreeNodeBase Parent, cMsGraphResultFileObject Folder)
		{
			this.Root = Root;
			this.Parent = Parent;
			this.Folder = Folder;
		}
		public override string ToString()
		{
			if (Folder == null) return "";
			return Folder.DisplayName;
		}
		public override bool IsResolved()
		{
			// A folder counts as resolved once its subfolder collection exists, even if that
			// collection is empty.
			if ((Folder != null) && (Folder.Folders != null)) return true;
			return false;
		}
		public override string GetInfoText()
		{
			if (Folder == null) return "";
			string RetVal = "Type: Folder";
			RetVal += "\r\n\r\nDisplay name: " + Folder.DisplayName;
			RetVal += String.Format("\r\nIs folder: {0}", Folder.IsFolder);
			RetVal += "\r\n\r\nID: " + Folder.ID;
			return RetVal;
		}

		public override async Task<List<TreeNodeBase>> ResolveAsync(bool ResolveAlways = false)
		{
			try {
				if (Folder == null) return null;
				// An empty Context is taken as a sign that the folder object lacks full details,
				// so its info is requested again; a null reply keeps the existing object.
				if (String.IsNullOrEmpty(Folder.Context) | ResolveAlways)
				{
					cMsGraphResultFileObject FileObject = await Root.MsSharepoint.RequestFileObjectInfo(Folder.DriveID, Folder.ID, Folder.Drive);
					if (FileObject != null) Folder = FileObject;
				}
				// Subfolder resolution is required here; if it fails the node yields null rather
				// than a partial list.
				if (Folder.Folders == null) if (!await Folder.ResolveFolders(Root.MsSharepoint)) return null;
				// The permissions node is placed first so it sits above the subfolders, and it
				// shares this folder's file object.
				List<TreeNodeBase> RetVal = new List<TreeNodeBase>() { new TreeNodeMsTeamsPermissionList(Root, this, Folder) };
				foreach (var Entry in Folder.Folders.Values)
				{
					TreeNodeMsTeamsFolder Item = new TreeNodeMsTeamsFolder(Root, this, Entry);
					RetVal.Add(Item);
				}
				return RetVal;
			}
			catch (Exception E) { cLogManager.LogException(E, LogLevels.Error, "ResolveAsync"); }

			return null;
		}
		public override int ImageIndex() { return 3; }          // Image for folders

		public override object GetJsonObject()
		{
			return Folder.Result;
		}

		public override string getLastError() { return Root?.MsSharepoint?.Base?.LastErrorMessage ?? ""; }
	}

	#endregion
	#region cMsTeamsChannel

	/// <summary>
	/// Node for one channel; its children come from the channel's root folder, not from the channel
	/// itself.
	/// </summary>
	public class TreeNodeMsTeamsChannel : TreeNodeBase
	{
		public TreeNodeMsTeamsRoot Root = null;
		public cMsGraphResultChannel Channel = null;

		/// <summary>
		/// Create a channel node for a MsTeams group. It contains the channels root folder with all folders (if these are already resolved when created).
		/// </summary>
		/// <param name="Group">The channels group node - will become the parent node</param>
		/// <param name="Channel">Info about this channel (ID, Name)</param>
		public TreeNodeMsTeamsChannel(TreeNodeMsTeamsGroup Group, cMsGraphResultChannel Channel)
		{
			Root = Group.Root;
			this.Parent = Group;
			this.Channel = Channel;
		}

		public override string GetInfoText()
		{
			if (Channel == null) return "";
			string RetVal = "Type: Channel";
			RetVal += "\r\n\r\nDisplay name: " + Channel.DisplayName;
			RetVal += String.Format("\r\nHas root folder: {0}", Channel.RootFolder != null);
			RetVal += "\r\n\r\nID: " + Channel.ID;
			return RetVal;
		}
		public override string ToString()
		{
			if (Channel == null) return "";
			return Channel.DisplayName;
		}

		/// <summary>
		/// Uses the channel's own resolved flag, not the presence of RootFolder, which ImageIndex
		/// and GetInfoText check.
		/// </summary>
		public override bool IsResolved() { return ((Channel != null) && Channel.RootFolderResolved); }
		public override async Task<List<TreeNodeBase>> ResolveAsync(bool ResolveAlways = false)
		{
			if (Channel == null) return null;
			// Unlike the group and folder nodes, failure gives an empty list, so the channel shows
			// as having no children.
			if ((Channel.RootFolder == null) | ResolveAlways) if (!await Channel.ResolveRootFolder(Root.MsSharepoint)) return new List<TreeNodeBase>();
			if ((Channel.RootFolder.Folders == null) | ResolveAlways) if (!await Channel.RootFolder.ResolveFolders(Root.MsSharepoint)) return new List<TreeNodeBase>();
			// The first child is the permission list for the channel's root folder, followed by
			// one folder node per subfolder.
			List<TreeNodeBase> RetVal = new List<TreeNodeBase>(Channel.RootFolder.Folders.Count) { new TreeNodeMsTeamsPermissionList(Root, this, Channel.RootFolder) };
			foreach (var Entry in Channel.RootFolder.Folders.Values)
			{
				TreeNodeMsTeamsFolder Item = new TreeNodeMsTeamsFolder(Root, this, Entry);
				RetVal.Add(Item);
			}
			return RetVal;
		}

		/// <summary>
		/// Icon 2 once a root folder is known, otherwise 1.
		/// </summary>
		public override int ImageIndex() { if (Channel != null) if (Channel.RootFolder != null) return 2; return 1; }   // Image for channels

		public override object GetJsonObject()
		{
			return Channel.Result;
		}

		public override string getLastError() { return Root?.MsSharepoint?.Base?.LastErrorMessage ?? ""; }
	}

	#endregion
	#region cMsTeamsPermissionList

	/// <summary>
	/// Node grouping the permissions of one file object, which is the folder of its parent node:
	/// either a folder node or a channel's root folder.
	/// </summary>
	public class TreeNodeMsTeamsPermissionList : TreeNodeBase
	{
		public TreeNodeMsTeamsRoot Root = null;
		public cMsGraphResultFileObject Folder = null;

		public TreeNodeMsTeamsPermissionList(TreeNodeMsTeamsRoot Root, TreeNodeBase Parent, cMsGraphResultFileObject Folder)
		{
			this.Root = Root;
			this.Parent = Parent;
			this.Folder = Folder;
		}
		public override string GetInfoText()
		{
			return "";
		}
		public override string ToString()
		{
			return "Permissions";
		}
		public override bool IsResolved()
		{
			// Resolved once Permissions exists; an empty collection also counts.
			if ((Folder != null) && (Folder.Permissions != null)) return true;
			return false;
		}

		/// <summary>
		/// Expands each permission into one child per identity, or a single child with a null
		/// identity when it has none. Example: a permission with two identities plus a link
		/// permission without identities give three children. If permissions cannot be resolved,
		/// the list stays empty.
		/// </summary>
		public override async Task<List<TreeNodeBase>> ResolveAsync(bool ResolveAlways = false)
		{
			List<TreeNodeBase> RetVal = new List<TreeNodeBase>();
			if ((Folder.Permissions == null) | ResolveAlways) await Folder.ResolvePermissions(Root.MsSharepoint);
			if (Folder.Permissions != null)
			{
				foreach (var Entry in Folder.Permissions)
				{
					if ((Entry.Identities == null) || (Entry.Identities.Count == 0))
					{
						TreeNodeMsTeamsPermission Item = new TreeNodeMsTeamsPermission(this, Entry, null);
						RetVal.Add(Item);
					} else {
						foreach (var Identity in Entry.Identities)
						{
							TreeNodeMsTeamsPermission Item = new TreeNodeMsTeamsPermission(this, Entry, Identity);
							RetVal.Add(Item);
						}
					}
				}
			}
			return RetVal;
		}
		public override int ImageIndex() { return 4; }			// "Group f/permissions"

		public override object GetJsonObject() { return ""; }

		public override bool SupportPermissionAdd()
		{
			// Adding is offered only under a folder node; under a channel node the parent is a
			// channel, so this returns false.
			if (Parent is TreeNodeMsTeamsFolder FolderNode) if (FolderNode.Folder != null) return true;
			return false;
		}
		public override bool SupportPermissionRemoveByValue()
		{
			// Always true, although the removal itself only acts when the parent is a folder node.
			return true;
		}


		// Parent contains the requested element
		public override async Task<bool> AddPermission(eLiamAccessRoles Role, string Identity)
		{
			try
			{
				// The role is mapped before the parent check, so an exception during mapping is
				// logged and gives false.
				cMsGraphResultPermission.ePermissionRole MsGraphRole = cLiamProviderMsTeams.getMsGraphRole(Role);
				if (Parent is TreeNodeMsTeamsFolder FolderNode) if (FolderNode.Folder != null)
					{
						// All permissions are invitational
						var Roles = new List<cMsGraphResultPermission.ePermissionRole>() { MsGraphRole };
						// The identity is sent as an email recipient; any non-null result list
						// counts as success.
						List<cMsGraphResultPermission> RetVal = await FolderNode.Folder.AddPermission(Root.MsSharepoint, Roles, cMsGraphResultPermission.eDriveReceipientType.email, Identity, true, false, null);
						if (RetVal != null) return true;
					}
			}
			catch (Exception E) { cLogManager.LogException(E, LogLevels.Error, "AddPermission"); }
			return false;
		}

		// Parent contains the requested element
		public override async Task<bool> RemovePermissionByValue(eLiamAccessRoles Role, string Identity)
		{
			try
			{
				cMsGraphResultPermission.ePermissionRole MsGraphRole = cLiamProviderMsTeams.getMsGraphRole(Role);
				if (Parent is TreeNodeMsTeamsFolder FolderNode) if (FolderNode.Folder != null)
					{
						// Removal is by mapped role and identity on the parent's folder; any other
						// parent falls through to false.
						return await FolderNode.Folder.RemovePermission(Root.MsSharepoint, MsGraphRole, Identity);
					}
			}
			catch (Exception E) { cLogManager.LogException(E, LogLevels.Error, "RemovePermissionByValue"); }
			return false;
		}

		/// <summary>
		/// Only read and write are offered as roles for this node.
		/// </summary>
		public override List<eLiamAccessRoles> ValidPermissionRoles() { return new List<eLiamAccessRoles>() { eLiamAccessRoles.Read, eLiamAccessRoles.Write }; }

		public override string getLastError() { return Root?.MsSharepoint?.Base?.LastErrorMessage ?? ""; }

	}

	#endregion
	#region cMsTeamsPermission

	/// <summary>
	/// Leaf node for one identity of one permission; Identity is null when the permission has no
	/// identities.
	/// </summary>
	public class TreeNodeMsTeamsPermission : TreeNodeBase
	{
		public TreeNodeMsTeamsRoot Root = null;
		public cMsGraphResultPermission Permission = null;
		public cMsGraphResultPermission.cMsGraphPermissionIdentity Identity = null;

		public TreeNodeMsTeamsPermission(TreeNodeMsTeamsPermissionList Folder, cMsGraphResultPermission Permission, cMsGraphResultPermission.cMsGraphPermissionIdentity Identity)
		{
			Root = Folder.Root;
			this.Parent = Folder;
			this.Permission = Permission;
			this.Identity = Identity;
		}

		/// <summary>
		/// Reports itself as auto-resolved and resolved, and resolves to an empty list, so it never
		/// has children.
		/// </summary>
		public override bool AutoResolved() { return true; }
		public override string GetInfoText()
		{
			if (Permission == null) return "";
			// Stays "unknown" for permission types that are neither direct nor link.
			string RetVal = "Type: Permission (-unknown-)";
			if (Permission is cMsGraphResultPermission.PermissionDirect) RetVal = "Type: Permission (direkt)";
			else if (Permission is cMsGraphResultPermission.PermissionLink Link)
			{
				RetVal = "Type: Permission (link)";
				RetVal += "\r\n\r\nScope: " + Link?.Scope;
				RetVal += "\r\nPrevents download: " + Link?.PreventsDownload;
				RetVal += "\r\nWEB URL: " + Link?.WebUrl;
			}
			RetVal += "\r\n\r\nPermission ID: " + Permission?.ID;
			RetVal += "\r\nIs inherited: " + Permission?.isInherited;
			string RolesText = "";
			if (Permission.Roles != null)
			{
				foreach (var Role in Permission.Roles)
				{
					if (RolesText != "") RolesText += ", ";
					RolesText += Role.ToString();
				}
			}
			RetVal += "\r\n\r\nRoles: " + RolesText;
			if (Identity == null)
			{
				RetVal += "\r\n\r\nNo identities assigned";
			}
			else {
				string IdentityTypeText = "-unknown-";
				// Identity types other than user, application and device keep the "-unknown-"
				// label.
				switch (Identity?.IdentityType)
				{
					case cMsGraphResultPermission.cMsGraphPermissionIdentity.eIdentityType.user: IdentityTypeText = "User or group"; break;
					case cMsGraphResultPermission.cMsGraphPermissionIdentity.eIdentityType.application: IdentityTypeText = "Application"; break;
					case cMsGraphResultPermission.cMsGraphPermissionIdentity.eIdentityType.device: IdentityTypeText = "Device"; break;
				}
				RetVal += "\r\n\r\nIdentity type: " + IdentityTypeText;
				RetVal += "\r\nIdentity name: " + Identity?.DisplayName;
				RetVal += "\r\nIdentity email: " + Identity?.EMail;
				RetVal += "\r\nIdentity ID: " + Identity?.ID;
			}
			return RetVal;
		}

		public override string ToString()
		{
			try
			{
				if (Permission == null) return "";
				string text = "Unknown:";
				if (Permission is cMsGraphResultPermission.PermissionDirect) text = "Direct: ";
				else if (Permission is cMsGraphResultPermission.PermissionLink) text = "Link: ";
				// A direct grant to "X" with roles R1 and R2 becomes "Direct:  X = R1 R2"; the
				// extra space comes from the prefix plus this leading blank.
				text += " "+ (Identity?.DisplayName??"(no identities)") +" =";
				string RolesText = "";
				if (Permission.Roles != null)
				{
					foreach (cMsGraphResultPermission.ePermissionRole Role in Permission.Roles) RolesText += (" " + Role.ToString());
				}

				return text + RolesText;
			}
			catch (Exception E) { cLogManager.LogException(E, LogLevels.Error, "ToString"); }

			return "";
		}
		public override bool IsResolved()
		{
			return true;
		}

		public override async Task<List<TreeNodeBase>> ResolveAsync(bool ResolveAlways = false)
		{
			// Awaits a zero delay, then returns an empty list, because permission nodes have no
			// children.
			await Task.Delay(0);
			return new List<TreeNodeBase>();
		}
		public override int ImageIndex() {
			// Icon 5 for inherited grants, 6 for grants set directly on this item.
			if (Permission.isInherited) return 5;
			return 6;
		}

		public override object GetJsonObject()
		{
			return Permission.Result;
		}

		public override bool SupportPermissionRemoveDirect()
		{
			return true;
		}
		public override async Task<bool> RemovePermissionDirect()
		{
			try {
				if (Permission == null) return false;
				if (Identity == null)
				{
					// A permission without identities is deleted as a whole.
					return await Permission.Delete(Root.MsSharepoint);
				} else {
					cMsGraphResultPermission.eDriveReceipientType RecipientType = cMsGraphResultPermission.eDriveReceipientType.email;
					string Recipient = Identity?.EMail;
					// A grant for one identity is revoked by object ID when present, else by email
					// address.
					if (!String.IsNullOrEmpty(Identity.ID))
					{
						RecipientType = cMsGraphResultPermission.eDriveReceipientType.objectId;
						Recipient = Identity.ID;
					}
					return await Permission.RevokeGrant(Root.MsSharepoint, RecipientType, Recipient);
				}
			}
			catch (Exception E) { cLogManager.LogException(E, LogLevels.Error, "RemovePermissionDirect"); }
			return false;
		}

		public override string getLastError() { return Root?.MsSharepoint?.Base?.LastErrorMessage ?? ""; }
	}

	#endregion
}
