/*
 * Wraps a folder in a Teams channel's SharePoint drive as a LIAM data area, so callers can list
 * its subfolders, read its group permissions, and grant or revoke access through the provider's
 * Graph SharePoint client. A folder is built from a channel, from a parent folder, or by Load from
 * a UID that joins folder ID, drive ID and channel UID with " | ". getChildrenAsync loads
 * subfolders only when needed, filters them by the provider's regex, and descends further through
 * getChildrenFromListAsync. Each public async operation checks the license first and logs method
 * begin and end; caught exceptions are logged and returned as null or false.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using LORDALIX.Logging;
using LORDALIX.MsGraph;
using System.Reflection;
using LORDALIX.Matrix42.ServerInfo;
using System.Text.RegularExpressions;

namespace LORDALIX.LIAM
{



  public class cLiamMsTeamsFolder : cLiamDataAreaBase
  {

    public readonly cLiamProviderMsTeams Provider = null;
    public readonly cLiamMsTeamsChannel Channel = null;
    public readonly string ChannelUID = null;
    public readonly cMsGraphResultFileObject MsFolder = null;

    /// <summary>
    /// The channel is passed as both channel and parent, so a top-level folder gets the channel's
    /// Level plus one and the channel's UID as ParentUID.
    /// </summary>
    public cLiamMsTeamsFolder(cLiamMsTeamsChannel Channel, cMsGraphResultFileObject MsFolder) :
    this(Channel.Provider, Channel, Channel, MsFolder)
    {

    }

    public cLiamMsTeamsFolder(cLiamMsTeamsFolder ParentFolder, cMsGraphResultFileObject MsFolder) :
    this(ParentFolder.Channel.Provider, ParentFolder.Channel, ParentFolder, MsFolder)
    {

    }

    /// <summary>
    /// ChannelUID is used only when no channel object is given, as Load and children of a loaded
    /// folder do; otherwise the channel's own UID wins for the field.
    /// </summary>
    private cLiamMsTeamsFolder(cLiamProviderMsTeams Provider, cLiamMsTeamsChannel Channel, cLiamDataAreaBase ParentFolder, cMsGraphResultFileObject MsFolder, string ChannelUID = null)
      : base(Provider)
    {
      this.Channel = Channel;
      if (Channel == null) this.ChannelUID = ChannelUID;
      else this.ChannelUID = Channel.UID;
      this.Provider = Provider;
      this.MsFolder = MsFolder;

      this.TechnicalName = MsFolder.DisplayName;
      this.DisplayName = MsFolder.DisplayName;
      // Without a parent, as in Load, Level and ParentUID keep whatever the base class starts them
      // at.
      if (ParentFolder != null)
      {
        this.Level = ParentFolder.Level + 1;
        this.ParentUID = ParentFolder.UID;
      }
      // ChannelUID here is the parameter, not the field, so the public constructors, which leave
      // it null, fall through to Channel.UID; with neither, the "*|*" placeholder keeps the UID in
      // its three-part shape.
      UID = getUID(MsFolder.ID, MsFolder.DriveID, ChannelUID ?? Channel?.UID ?? "*|*");
      DataType = eLiamDataAreaTypes.MsTeamsFolder;
      SupportsPermissions = true;
    }

    /// <summary>
    /// Example: folder "F1", drive "D1", channel "T|C" give "F1 | D1 | T|C", which Load later takes
    /// apart again.
    /// </summary>
    internal static string getUID(string FolderID, string DriveID, string ChannelUID)
    {
      return FolderID + " | " + DriveID + " | " + ChannelUID;
    }

    public override async Task<List<cLiamDataAreaBase>> getChildrenAsync(int Depth = -1)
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

        // Null means nothing could be listed, as opposed to an empty list for a folder without
        // matching subfolders.
        if (MsFolder == null) return null;
        string RegExFilter = Provider?.DataAreaRegEx;
        cMsGraphSharepoint SP = Provider?.MsSharepoint;

        // Subfolders are fetched from Graph only once and cached on MsFolder; a missing SharePoint
        // client or a failed fetch returns null.
        if (MsFolder.Folders == null)
        {
          if (SP == null || !await MsFolder.ResolveFolders(SP)) return null;
        }

        List<cLiamDataAreaBase> DataAreas = new List<cLiamDataAreaBase>();

        foreach (cMsGraphResultFileObject Entry in MsFolder.Folders.Values)
        {
          // A subfolder whose name fails the filter is dropped together with its whole subtree,
          // because only kept entries are passed on for deeper listing.
          if (!string.IsNullOrEmpty(RegExFilter) && !Regex.Match(Entry.DisplayName, RegExFilter).Success)
          {
            continue;
          }
          
          // The field ChannelUID is passed on so that children of a folder made by Load, which has
          // no channel object, still carry the channel part of the UID.
          cLiamMsTeamsFolder DA = new cLiamMsTeamsFolder(Provider, Channel, this, Entry, ChannelUID);
          DataAreas.Add(DA);
        }

        // The result is the direct children followed by their descendants down to Depth; a null
        // from the recursive call just leaves the direct children.
        List<cLiamDataAreaBase> CL = await cLiamDataAreaBase.getChildrenFromListAsync(DataAreas, Depth);
        if (CL != null) DataAreas.AddRange(CL);

        return DataAreas;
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



    public static async Task<cLiamMsTeamsFolder> Load(cLiamProviderMsTeams Provider, string UID)
    {
      MethodBase CM = MethodBase.GetCurrentMethod();
      cLogManager.LogMethodBegin(CM);
      try
      {
        // Exactly four parts means three '|' in total, so the channel part must contain one '|'
        // itself, like "T|C" or the "*|*" placeholder.
        string[] arrIDs = UID.Split('|');
        if (arrIDs.Length != 4) return null;
        // UID is passed by reference to both calls; what is left in it afterwards becomes the
        // channel UID of the new folder.
        string FolderID = cLiamProviderMsTeams.getUidItem(ref UID);
        string DriveID = cLiamProviderMsTeams.getUidItem(ref UID);
        cMsGraphResultFileObject MsFolder = await Provider.MsSharepoint.RequestFileObjectInfo(DriveID, FolderID);
        if (MsFolder == null) return null;
        return new cLiamMsTeamsFolder(Provider, null, null, MsFolder, UID);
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

    public override async Task<List<cLiamPermissionInfo>> GetPermissionsAsync(bool force = false)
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

        List<cLiamPermissionInfo> RetVal = new List<cLiamPermissionInfo>();

        // Permissions are cached on MsFolder; force re-reads them from Graph even when a cached
        // list exists.
        if (MsFolder.Permissions == null || force)
          if (!await MsFolder.ResolvePermissions(Provider.MsSharepoint)) return null;

        if(MsFolder.Permissions == null) return null;

        foreach(cMsGraphResultPermission Perm in MsFolder.Permissions)
        {
          // Only direct and sharing-link permissions are reported, and inherited ones are skipped,
          // so the list shows what is set on this folder itself.
          if (!(Perm is cMsGraphResultPermission.PermissionDirect || Perm is cMsGraphResultPermission.PermissionLink))
          {
            continue;
          }

          if (Perm.isInherited)
          {
            continue;
          }
          if (Perm.Identities != null)
          { 
            // Each role is paired with each identity, so one permission with two roles and two
            // groups can yield four entries.
            foreach(cMsGraphResultPermission.ePermissionRole Role in Perm.Roles)
            {
              eLiamAccessRoles AccessRole = cLiamProviderMsTeams.getLiamRole(Role);
              foreach (cMsGraphResultPermission.cMsGraphPermissionIdentity Ident in Perm.Identities)
              {
                // User identities are ignored; only groups with an e-mail address become entries,
                // since the e-mail is the key for matching.
                if (Ident.IdentityType != cMsGraphResultPermission.cMsGraphPermissionIdentity.eIdentityType.group)
                {
                  continue;
                }
                
                if(string.IsNullOrEmpty(Ident.EMail))
                {
                  continue;
                }

                // An identity whose ID does not resolve to group info is skipped, so only groups
                // the directory knows are reported.
                if (!string.IsNullOrEmpty(Ident.ID))
                {
                  cMsGraphResultGroup GroupInfo = await Provider.MsSharepoint.RequestGroupInfoAsync(Ident.ID);
                  if (GroupInfo == null)
                  {
                    continue;
                  }
                }

                // Duplicates are found by lower-cased e-mail plus role, e.g. "Team@x" and "team@x"
                // with Read give one entry, while the same group with Write adds a second; the
                // stored address keeps its original case.
                string Usr = Ident.EMail.ToLowerInvariant();
                bool alreadyFound = false;
                foreach (cLiamPermissionInfo Entry in RetVal)
                {
                  if (Usr == Entry.User.EMail.ToLowerInvariant())
                    if (AccessRole == Entry.AccessRole)
                      {
                        alreadyFound = true;
                        break;
                      }
                }
                if (!alreadyFound)
                {
                  cLiamUserInfo UsrInfo = new cLiamUserInfo()
                  {
                    DisplayName = Ident.DisplayName,
                    EMail = Ident.EMail,
                    UserPrincipalName = Ident.EMail
                  };

                  cLiamPermissionInfo PermInfo = new cLiamPermissionInfo()
                  {
                    User = UsrInfo,
                    AccessRole = AccessRole
                  };
                      RetVal.Add(PermInfo);
                }
              }
            }
          }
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
      // Reached only after an exception has been logged.
      return null;
    }

    public override async Task<cLiamPermissionResult> GrantPermissionAsync(cLiamUserInfo User, eLiamAccessRoles Role)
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

        // One LIAM role maps to a single Graph role, and the grant is addressed by the user's
        // e-mail.
        List<cMsGraphResultPermission.ePermissionRole> Roles = new
          List<cMsGraphResultPermission.ePermissionRole> { cLiamProviderMsTeams.getMsGraphRole(Role) };

        List <cMsGraphResultPermission> RetVal =
          await MsFolder.AddPermission(Provider.MsSharepoint, Roles, 
          cMsGraphResultPermission.eDriveReceipientType.email, User.EMail);
        if (RetVal == null) return null;

        cLiamPermissionResult Result = new cLiamPermissionResult();
        // An empty result list gives a result whose Valid was never set; only the first returned
        // permission decides UserReference, using a link's URL or else the folder's own URL.
        if (RetVal.Count > 0)
        {
          Result.Valid = true;
          cMsGraphResultPermission Perm = RetVal[0];
          if (Perm is cMsGraphResultPermission.PermissionLink Link)
          {
            Result.UserReference = Link.WebUrl;
          }
          else 
          Result.UserReference = MsFolder.WebUrl;
        }

        return Result;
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

    public override async Task<bool> RevokePermissionAsync(cLiamUserInfo User, eLiamAccessRoles Role)
    {
      MethodBase CM = MethodBase.GetCurrentMethod();
      cLogManager.LogMethodBegin(CM);
      try
      {
        if (!cLORDALIXLicenseM42ESM.Instance.IsValid || !cLORDALIXLicenseM42ESM.Instance.Modules.ContainsKey(LiamInitializer.msTeamsModuleId))
        {
          cLogManager.LogEntry("Error: License not valid", LogLevels.Error);
          return false;
        }

        cMsGraphResultPermission.ePermissionRole myRole = cLiamProviderMsTeams.getMsGraphRole(Role);

        // The role is mapped the same way as in GrantPermissionAsync, so a revoke targets what a
        // grant with the same arguments created.
        return await MsFolder.RemovePermission(Provider.MsSharepoint, myRole, User.EMail);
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

  }
}
