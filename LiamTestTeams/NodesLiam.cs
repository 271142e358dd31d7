/*
 * Builds a browsable tree over the data areas of a LIAM provider. A root node creates the provider
 * from its cLiamProviderData, logs on, and turns the provider's top-level data areas into
 * TreeNodeLiamNode children. Each data-area node resolves on demand into an optional Permissions
 * node, followed by one node per child area, and keeps the owner list for its info text. The
 * permissions node lists each permission as a leaf that can revoke itself, and it can grant a role
 * to an identity. Many methods log failures through cLogManager and return null or false instead
 * of throwing, so callers check return values and read getLastError.
 */
using LORDALIX.LIAM;
using LORDALIX.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace LiamTestTeams
{
  /// <summary>
  /// Abstract root that holds the provider configuration. Subclasses set up their connection in
  /// LogonAsync, and the shown ResolveAsync overrides use the objects it creates, so logon has to
  /// come before resolving.
  /// </summary>
  public abstract class TreeNodeRoot : TreeNodeBase
  {
    /// <summary>
    /// Connection settings passed in by the caller; subclasses read them when connecting.
    /// </summary>
    public cLiamProviderData Provider;

    public TreeNodeRoot(cLiamProviderData Provider) : base()
    {
      this.Provider = Provider;
    }

    public abstract Task<bool> LogonAsync();
  }


  public class TreeNodeLiamRoot : TreeNodeRoot
  {
    /// <summary>
    /// Stays null until Load succeeds; getLastError treats null as "the provider library could not
    /// be loaded".
    /// </summary>
    public cLiamProviderBase ProviderBase;

    public TreeNodeLiamRoot(cLiamProviderData Provider) : base(Provider)
    {
    }

    /// <summary>
    /// Creates the provider instance from a new cLiamConfiguration and Provider, and returns true
    /// only if an instance came back. Exceptions are logged and give false. Each call replaces
    /// ProviderBase.
    /// </summary>
    public bool Load()
    {
      System.Reflection.MethodBase CM = System.Reflection.MethodInfo.GetCurrentMethod();
      cLogManager.LogMethodBegin(CM);

      try
      {
        cLiamConfiguration Config = new cLiamConfiguration();
        ProviderBase = cLiamProviderBase.CreateInstance(Config, Provider);

        return (ProviderBase != null);

      }
      catch (Exception E)
      {
        cLogManager.LogException(E);
        return (false);
      }
      finally
      {
        cLogManager.LogMethodEnd(CM);
      }
    }

    public override async Task<bool> LogonAsync()
    {
      System.Reflection.MethodBase CM = System.Reflection.MethodInfo.GetCurrentMethod();
      cLogManager.LogMethodBegin(CM);

      try
      {
        // Loads only while ProviderBase is still null, so an instance that is already loaded is
        // reused. If Load fails, no logon is attempted and getLastError reports the missing
        // library.
        if (ProviderBase == null) if (!Load()) return (false);

        return (await ProviderBase.LogonAsync());

      }
      catch (Exception E)
      {
        cLogManager.LogException(E);
        return (false);
      }
      finally
      {
        cLogManager.LogMethodEnd(CM);
      }
    }

    /// <summary>
    /// Wraps each top-level data area in a TreeNodeLiamNode, keeping the provider's order. A null
    /// list from the provider or an exception gives null, which keeps failure apart from an empty
    /// list. If LogonAsync never loaded ProviderBase, the dereference throws and the result is also
    /// null.
    /// </summary>
    public override async Task<List<TreeNodeBase>> ResolveAsync(bool ResolveAlways = false)
    {
      System.Reflection.MethodBase CM = System.Reflection.MethodInfo.GetCurrentMethod();
      cLogManager.LogMethodBegin(CM);

      try
      {
        List<cLiamDataAreaBase> lstLiamNodes = await ProviderBase.getDataAreasAsync();
        if (lstLiamNodes == null) return (null);

        List<TreeNodeBase> RetVal = new List<TreeNodeBase>();
        foreach (cLiamDataAreaBase Entry in lstLiamNodes)
        {
          TreeNodeLiamNode Node = new TreeNodeLiamNode(Entry);
          RetVal.Add(Node);
        }

        return (RetVal);
      }
      catch (Exception E)
      {
        cLogManager.LogException(E);
        return (null);
      }
      finally
      {
        cLogManager.LogMethodEnd(CM);
      }
    }

    /// <summary>
    /// Reads the last error of the provider; without a provider, the plug-in could not be loaded.
    /// </summary>
    public override string getLastError()
    {
      // For example, a ProviderType of "Foo" gives 'LiamFoo.dll'; with a null Provider the name
      // becomes 'Liam.dll'.
      if (ProviderBase == null) return ("Could not load the data provider library 'Liam" + Provider?.ProviderType + ".dll'");
      // A null message from the provider is turned into an empty string.
      return (ProviderBase.GetLastErrorMessage() ?? "");
    }
  }



  /// <summary>
  /// Tree node for one provider data area; its children come from the area's child areas plus an
  /// optional permission list.
  /// </summary>
  public class TreeNodeLiamNode : TreeNodeBase
  {
    public cLiamDataAreaBase DataArea;
    /// <summary>
    /// Set only at the end of a ResolveAsync that succeeded; it stays false when DataArea or the
    /// child list is null.
    /// </summary>
    bool privIsResolved = false;
    /// <summary>
    /// Null until ResolveAsync runs. GetInfoText leaves out the owner section while it is null and
    /// prints a separate message when the list is empty.
    /// </summary>
    List<cLiamUserInfo> Owners = null;

    public TreeNodeLiamNode(cLiamDataAreaBase DataArea) : base()
    {
      this.DataArea = DataArea;
    }

    public override string ToString()
    {
      return (DataArea?.TechnicalName ?? "");
    }

    /// <summary>
    /// Teams, channels and folders map to icons 0, 1 and 3; any other type, or a missing data area,
    /// uses iconIndexUnknown (8).
    /// </summary>
    public override int ImageIndex()
    {
      if (DataArea == null) return (iconIndexUnknown);

      switch (DataArea.DataType)
      {
        case eLiamDataAreaTypes.MsTeamsTeam: return (0);
        case eLiamDataAreaTypes.MsTeamsChannel: return (1);
        case eLiamDataAreaTypes.MsTeamsFolder: return (3);
      }
      return (iconIndexUnknown);
    }

    public override bool IsResolved()
    {
      return (privIsResolved);
    }

    /// <summary>
    /// Owners are fetched before the children, so they are stored even when the child list is null
    /// and the node stays unresolved. There is no try/catch here, so exceptions from the data area
    /// reach the caller.
    /// </summary>
    public override async Task<List<TreeNodeBase>> ResolveAsync(bool ResolveAlways = false)
    {
      if (DataArea == null) return null;

      Owners = await DataArea.GetOwnersAsync();

      List<cLiamDataAreaBase> Children = await DataArea.getChildrenAsync();
      if (Children == null) return (null);

      // The Permissions node goes in first, so it is listed above the child areas.
      List<TreeNodeBase> RetVal = new List<TreeNodeBase>();

      // Permissions
      if (DataArea.SupportsPermissions)
        RetVal.Add(new TreeNodeLiamPermissionList(DataArea));

      foreach (cLiamDataAreaBase Entry in Children)
      {
        TreeNodeLiamNode Node = new TreeNodeLiamNode(Entry);
        RetVal.Add(Node);
      }

      privIsResolved = true;
      return (RetVal);
    }

    /// <summary>
    /// Null-conditional access makes a missing DataArea print empty values instead of throwing. For
    /// example, two owners give an "Owners:" header followed by two indented lines, each with
    /// DisplayName, UPN and SID.
    /// </summary>
    public override string GetInfoText()
    {
      string RetVal = "Technical name: " + DataArea?.TechnicalName;

      RetVal += $"\r\n\r\nData type: {DataArea?.DataType}";
      RetVal += "\r\nUID: " + DataArea?.UID;
      RetVal += "\r\nParent UID: " + DataArea?.ParentUID;

      RetVal += $"\r\n\r\nLevel: {DataArea?.Level}";
      RetVal += $"\r\nSupport permissions: {DataArea?.SupportsPermissions}";

      if (Owners != null)
      {
        if (Owners.Count == 0)
        {
          RetVal += "\r\n\r\nOwner list is empty (no members)";
        }
        else
        {
          RetVal += "\r\n\r\nOwners:";
          foreach (cLiamUserInfo Owner in Owners)
          {
            RetVal += "\r\n " + Owner.DisplayName + ": UPN='" + Owner.UserPrincipalName + "', SID='" + Owner.SID + "'";
          }
        }
      }

      return (RetVal);
    }

    /// <summary>
    /// Dereferences DataArea directly, so a node without a data area throws here.
    /// </summary>
    public override string GetUID()
    {
      return (DataArea.UID);
    }

    /// <summary>
    /// Asks the provider to load the area again by this node's UID and returns a new, unresolved
    /// node; this node is left unchanged. An empty UID, a null load result or any exception
    /// (including a null DataArea) gives null.
    /// </summary>
    public override async Task<TreeNodeBase> LoadFromUID()
    {
      System.Reflection.MethodBase CM = System.Reflection.MethodInfo.GetCurrentMethod();
      cLogManager.LogMethodBegin(CM);

      try
      {
        string UID = GetUID();
        if (String.IsNullOrEmpty(UID)) return (null);

        cLiamDataAreaBase LoadedDataArea = await DataArea.Provider.LoadDataArea(UID);
        if (LoadedDataArea == null) return (null);

        return (new TreeNodeLiamNode(LoadedDataArea));
      }
      catch (Exception E)
      {
        cLogManager.LogException(E);
        return (null);
      }
      finally
      {
        cLogManager.LogMethodEnd(CM);
      }
    }
  }

  /// <summary>
  /// Synthetic "Permissions" child of a data area. It lists each permission as a leaf and supports
  /// adding a permission; removal happens on the leaves through RemovePermissionDirect.
  /// </summary>
  public class TreeNodeLiamPermissionList : TreeNodeBase
  {
    public cLiamDataAreaBase DataArea;
    bool privIsResolved = false;

    public TreeNodeLiamPermissionList(cLiamDataAreaBase DataArea) : base()
    {
      this.DataArea = DataArea;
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
      return (privIsResolved);
    }

    /// <summary>
    /// ResolveAlways is passed on to GetPermissionsAsync. A null list returns null without marking
    /// the node resolved, and exceptions are logged before jumping to Failed.
    /// </summary>
    public override async Task<List<TreeNodeBase>> ResolveAsync(bool ResolveAlways = false)
    {
      try
      {
        List<TreeNodeBase> RetVal = new List<TreeNodeBase>();

        List<cLiamPermissionInfo> Perms = await DataArea.GetPermissionsAsync(ResolveAlways);
        if (Perms == null) return (null);

        foreach (cLiamPermissionInfo Entry in Perms)
        {
          RetVal.Add(new TreeNodeLiamPermission(Entry, DataArea));
        }

        privIsResolved = true;
        return (RetVal);
      }
      catch (Exception E)
      {
        cLogManager.LogException(E);
        goto Failed;
      }
      finally
      {
      }

    Failed:
      return null;
    }

    /// <summary>
    /// Fixed icon for the permission list.
    /// </summary>
    public override int ImageIndex()
    {
      return (4);
    }

    public override object GetJsonObject()
    {
      return null;
    }

    public override bool SupportPermissionAdd()
    {
      return true;
    }


    public override bool SupportPermissionRemoveByValue()
    {
      return false;
    }

    /// <summary>
    /// The single identity string fills both UserPrincipalName and EMail; other user fields keep
    /// their defaults. The result is true only when the grant result is Valid. An invalid result, a
    /// null result (which throws) or any exception gives false.
    /// </summary>
    public override async Task<bool> AddPermission(eLiamAccessRoles Role, string Identity)
    {
      try
      {
        cLiamUserInfo User = new cLiamUserInfo()
        {
          UserPrincipalName = Identity,
          EMail = Identity,
        };

        cLiamPermissionResult Result = await DataArea.GrantPermissionAsync(User, Role);
        if (Result.Valid) return (true);
      }
      catch (Exception E)
      {
        cLogManager.LogException(E);
      }

      return (false);
    }

    /// <summary>
    /// Always returns false, matching SupportPermissionRemoveByValue returning false.
    /// </summary>
    public override async Task<bool> RemovePermissionByValue(eLiamAccessRoles Role, string Identity)
    {
      try
      {
        await Task.Delay(0);
      }
      catch (Exception E)
      {
        cLogManager.LogException(E);
      }
      return (false);
    }

    /// <summary>
    /// A new list on each call, in the order Owner, Write, Read.
    /// </summary>
    public override List<eLiamAccessRoles> ValidPermissionRoles()
    {
      List<eLiamAccessRoles> RetVal = new List<eLiamAccessRoles>()
      {
        eLiamAccessRoles.Owner,
        eLiamAccessRoles.Write,
        eLiamAccessRoles.Read,
      };

      return (RetVal);
    }

    public override string getLastError()
    {
      return ("");
    }
  }


  /// <summary>
  /// Leaf for a single permission. It keeps its DataArea so it can revoke itself.
  /// </summary>
  public class TreeNodeLiamPermission : TreeNodeBase
  {
    public cLiamPermissionInfo Permission = null;
    public cLiamDataAreaBase DataArea = null;

    public TreeNodeLiamPermission(cLiamPermissionInfo Permission, cLiamDataAreaBase DataArea) : base()
    {
      this.Permission = Permission;
      this.DataArea = DataArea;
    }

    /// <summary>
    /// Together with IsResolved returning true and ResolveAsync returning an empty list, this makes
    /// the node a leaf that never has children.
    /// </summary>
    public override bool AutoResolved()
    {
      return (true);
    }

    /// <summary>
    /// The name falls back from DisplayName to UserPrincipalName to EMail; "-unknown-" remains only
    /// when there is no user.
    /// </summary>
    public override string GetInfoText()
    {
      if (Permission == null) return ("");
      string RetVal = "Type: Role memership";

      string DisplayName = "-unknown-";
      if (Permission.User != null)
      {
        if (Permission.User != null)
        {
          DisplayName = Permission.User.DisplayName;
          if (String.IsNullOrEmpty(DisplayName)) DisplayName = Permission.User.UserPrincipalName;
          if (String.IsNullOrEmpty(DisplayName)) DisplayName = Permission.User.EMail;
        }
      }
      RetVal += "\r\n\r\nUser or group: " + DisplayName;
      RetVal += $"\r\n\r\nRole: {Permission.AccessRole}";

      return (RetVal);
    }

    /// <summary>
    /// For example, a user with an empty DisplayName and UPN "u1" and the role Write gives "u1:
    /// [Write]". Without a user the text is "Unknown: [Write]". A null Permission, or any
    /// exception, gives an empty string.
    /// </summary>
    public override string ToString()
    {
      try
      {
        if (Permission == null) goto Failed;

        string DisplayName = "Unknown";
        if (Permission.User != null)
        {
          DisplayName = Permission.User.DisplayName;
          if (String.IsNullOrEmpty(DisplayName)) DisplayName = Permission.User.UserPrincipalName;
          if (String.IsNullOrEmpty(DisplayName)) DisplayName = Permission.User.EMail;
        }

        DisplayName += ": [";
        string Role = Permission.AccessRole.ToString();
        string RetVal = DisplayName + Role + "]";
        return (RetVal);
      }
      catch (Exception E)
      {
        cLogManager.LogException(E);
        goto Failed;
      }

    Failed:
      return ("");
    }

    public override bool IsResolved()
    {
      return (true);
    }

    public override async Task<List<TreeNodeBase>> ResolveAsync(bool ResolveAlways = false)
    {
      await Task.Delay(0);
      return (new List<TreeNodeBase>());
    }

    public override int ImageIndex()
    {
      return (6);
    }

    public override object GetJsonObject()
    {
      return null;
    }

    public override bool SupportPermissionRemoveDirect()
    {
      return true;
    }

    /// <summary>
    /// Revokes exactly this user's role on the stored data area. A missing permission or user, or
    /// any exception, gives false.
    /// </summary>
    public override async Task<bool> RemovePermissionDirect()
    {
      try
      {
        if (Permission == null) return (false);
        if (Permission.User == null) return (false);

        return (await DataArea.RevokePermissionAsync(Permission.User, Permission.AccessRole));
      }
      catch (Exception E)
      {
        cLogManager.LogException(E);
        goto Failed;
      }

    Failed:
      return (false);
    }
  }
}
