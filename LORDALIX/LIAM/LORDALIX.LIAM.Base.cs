using LORDALIX.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;

namespace LORDALIX.LIAM {
  /// <summary>
  /// Abstract base class for data providers
  /// </summary>
  public abstract class cLiamProviderBase : cLiamProviderData {

    public cLiamConfiguration LiamConfiguration { get; private set; }

    /// <summary>
    /// Abstract constructor for the data provider. Class does not get used directly, only as base class for other classes.
    /// </summary>
    /// <param name="Configuration">Liam configuration object</param>
    /// <param name="ProviderData">Connection Data - cLiamProviderData object</param>
    public cLiamProviderBase(cLiamConfiguration Configuration, cLiamProviderData ProviderData) : base(ProviderData) {
      // The configuration is kept by reference, not copied.
      this.LiamConfiguration = Configuration;
    }


    /// <summary>
    /// Create instance of one of the supported data providers via search for special files based on the ProviderType. Files must be named as follows: LiamX.dll whereby 'X' is the name of the provider type
    /// </summary>
    /// <param name="LiamConfiguration">Liam configuration object</param>
    /// <param name="ProviderData">Connection Data - cLiamProviderData object</param>
    /// <returns>For success the function provides an instance of the desired data provider</returns>
    public static cLiamProviderBase CreateInstance(cLiamConfiguration LiamConfiguration, cLiamProviderData ProviderData) {
      // Failures of every kind are logged and return null; this method never throws to the caller.
      MethodBase CM = MethodBase.GetCurrentMethod();
      cLogManager.LogMethodBegin(CM);
      try {
        // Plug-in libraries are looked up only in the folder this assembly was loaded from.
        string Path = Assembly.GetExecutingAssembly()?.Location;
        if (Path == null) return null;
        Path = System.IO.Path.GetDirectoryName(Path);
        // The file name uses the enum name, not its number. Unknown gives "LiamUnknown.dll".
        string DllName = System.IO.Path.Combine(Path, string.Format("Liam{0}.dll", ProviderData.ProviderType));
        if (!File.Exists(DllName)) {
          cLogManager.LogEntry("Couldn not found Data Provider library '" + DllName + "'", LogLevels.Error);
          return null;
        }
        Assembly MyLoadDll = Assembly.LoadFrom(DllName);
        if (MyLoadDll == null) {
          cLogManager.LogEntry("Could not load Data Provider library '" + DllName + "'", LogLevels.Error);
          return null;
        }
        Type[] ts = MyLoadDll.GetTypes();
        // The plug-in must expose a type with this exact full name and a static CreateInstance
        // method that takes a configuration and provider data.
        Type ty = MyLoadDll.GetType("LORDALIX.LIAM.LiamInitializer");
        if (ty == null) {
          cLogManager.LogEntry("Could not found class 'LORDALIX.LIAM.LiamInitializer' in library '" + DllName + "'", LogLevels.Error);
          return null;
        }
        MethodInfo mi = ty.GetMethod("CreateInstance");
        if (mi == null) {
          cLogManager.LogEntry("Could not found method 'CreateInstance' in class 'LORDALIX.LIAM.LiamInitializer' in library '" + DllName + "'", LogLevels.Error);
          return null;
        }
        // Invoked with a null target, so CreateInstance has to be static; a non-static method
        // makes Invoke throw, which ends in the catch block.
        object RetObj = mi.Invoke(null, new object[] {LiamConfiguration,ProviderData});
        // A result that is not a cLiamProviderBase becomes null here.
        cLiamProviderBase Provider = RetObj as cLiamProviderBase;
        // Runs after the plug-in has been created and changes the caller's ProviderData object,
        // including its naming conventions, which a copied provider may share.
        ProviderData.ReplaceCustomTags();
        return Provider;
      }
      catch (Exception E) {
        cLogManager.LogException(E, LogLevels.Error);
        return null;
      }
      finally {
        cLogManager.LogMethodEnd(CM);
      }
    }
    /// <summary>
    /// Get Data Areas based on the MaxDepth variable from the Connection Data
    /// </summary>
    /// <param name="MaxDepth"></param>
    /// <returns></returns>
    public abstract Task<List<cLiamDataAreaBase>> getDataAreasAsync(int MaxDepth=-1);

    /// <summary>
    /// LogonAsync
    /// </summary>
    /// <returns></returns>
    public abstract Task<bool> LogonAsync();
    /// <summary>
    /// Get last exception based error message
    /// </summary>
    /// <returns>Based on the last exception a text message gets generated</returns>
    public abstract string GetLastErrorMessage();
    /// <summary>
    /// Load Data Area instance based on the UID
    /// </summary>
    /// <param name="UID"></param>
    /// <returns></returns>
    public abstract Task<cLiamDataAreaBase> LoadDataArea(string UID);
    /// <summary>
    /// Get groups fom AD based on the given search filter, e.g. {system-id}-ntfs-{scope}-{stype}-.*  The string {system-id} and {scope} etc. are placeholders, will be replaced at runtime
    /// </summary>
    /// <param name="groupFilter">Selection filter based on the naming convention</param>
    /// <returns>List of groups matching the search filter</returns>
    public abstract Task<List<cLiamDataAreaBase>> getSecurityGroupsAsync(string groupFilter);

  }




  #region Class: cLiamDataAreaInfo
  /// <summary>
  /// Inherets all information form Liam Data Area instance
  /// </summary>
  public class cLiamDataAreaInfo {
    public string DisplayName { get; protected set; } = null;
    public string Description { get; protected set; } = null;
    public string OwnerRef { get; set; } = null;

    public string UID { get; protected set; } = null;

    public string CreatedDate { get; protected set; } = null;

    public string TechnicalName { get; protected set; } = "";

    /// <summary>
    /// -1 means the level is not used.
    /// </summary>
    public int Level { get; set; } = -1; // -1 = Not used

    /// <summary>
    /// Null means there is no parent value.
    /// </summary>
    public string ParentUID { get; protected set; } = null; // null = Not used
    public eLiamDataAreaTypes DataType { get; protected set; } = eLiamDataAreaTypes.Unknown;

    public bool SupportsPermissions { get; protected set; } = false;

    public bool SupportsOwners { get; protected set; } = false;

  }

  #endregion Class: cLiamDataAreaInfo

  #region Class: cLiamDataAreaBase
  /// <summary>
  /// Abstract base class from cLiamDataAreaInfo to get more information from a Liam Data Area instance
  /// </summary>
  public abstract class cLiamDataAreaBase : cLiamDataAreaInfo {

    /// <summary>
    /// The provider that produced this area. It is fixed at construction and never reassigned.
    /// </summary>
    public readonly cLiamProviderBase Provider = null;

    /// <summary>
    /// Constructor for the LIAM Data Area base class
    /// </summary>
    /// <param name="Provider"></param>
    public cLiamDataAreaBase(cLiamProviderBase Provider) {
      this.Provider = Provider;
    }


    /// <summary>
    /// Gathers the children of every item into one flat list. An item that returns null children is
    /// skipped.
    /// </summary>
    public static async Task<List<cLiamDataAreaBase>> getChildrenFromListAsync(List<cLiamDataAreaBase> Items, int Depth = -1) {
      MethodBase CM = MethodBase.GetCurrentMethod();
      cLogManager.LogMethodBegin(CM);
      List<cLiamDataAreaBase> RetVal = new List<cLiamDataAreaBase>();
      try {
        if (Items == null) return RetVal;
        // Any depth of zero or below, including the default -1, returns an empty list without
        // asking any item for its children.
        if (Depth <= 0) return RetVal;
        foreach (cLiamDataAreaBase Entry in Items) {
          // Each item is awaited in turn, so children are fetched one item at a time and appended
          // in input order. Each item is asked for one level less, so the depth runs out.
          List<cLiamDataAreaBase> Childs = await Entry.getChildrenAsync(Depth - 1);
          if (Childs != null) RetVal.AddRange(Childs);
        }
      }
      catch (Exception E) { cLogManager.LogException(E, LogLevels.Error); }
      finally { cLogManager.LogMethodEnd(CM); }
      return RetVal;
    }

    #region Abstract Functions - Need to be implemented in the inherited instances
    /// <summary>
    /// Loads childs for this loaded object
    /// </summary>
    /// <param name="Depth"></param>
    /// <returns></returns>
    public abstract Task<List<cLiamDataAreaBase>> getChildrenAsync(int Depth = -1);
    #endregion

    #region Virtual Functions - can be overridden, default is empty/fail
    /// <summary>
    /// Load the owners for the Data Area. For a Data Area instance the corresponding owners, based on the naming convention, get loaded, derived from the UnitState
    /// </summary>
    /// <returns>For success a fully loaded Data Area with permissions from AD, otherwise null/Fail</returns>
    public virtual async Task<List<cLiamUserInfo>> GetOwnersAsync() { await Task.Delay(0); return null; }

    /// <summary>
    /// Deprecated: do not use any more!
    /// </summary>
    /// <param name="force"></param>
    /// <returns>A "null" result as response to an invalid/unsupported function call</returns>
    public virtual async Task<List<cLiamPermissionInfo>> GetPermissionsAsync(bool force) { await Task.Delay(0); return null; }

    /// <summary>
    /// Grans the permission (as described in main LIAM class) for the specified user
    /// </summary>
    /// <param name="User">User (<= cLiamUserInfo)</param>
    /// <returns>Error or Success info for the function call (<= cLiamPermissionResult</returns>
    public virtual async Task<cLiamPermissionResult> GrantPermissionAsync(cLiamUserInfo User, eLiamAccessRoles Role) { await Task.Delay(0); return null; }

    /// <summary>
    /// Revokes the permission (as described in main LIAM class) for the specified user (if it was granted)
    /// </summary>
    /// <param name="User">User (<= cLiamUserInfo)</param>
    /// <returns>True for success, False for error</returns>
    public virtual async Task<bool> RevokePermissionAsync(cLiamUserInfo User, eLiamAccessRoles Role) { await Task.Delay(0); return false; }
    #endregion

  }
  #endregion Class: cLiamDataAreaBase

  #region Class: cLiamUserInfo
  /// <summary>
  /// Identity data about a user. Every field may be null.
  /// </summary>
  public class cLiamUserInfo {
    public string DisplayName { get; set; } = null;
    public string GivenName { get; set; } = null;
    public string SurName { get; set; } = null;
    public string UserPrincipalName { get; set; } = null;
    public string EMail { get; set; } = null;
    public string SID { get; set; } = null;
  }
  #endregion Class: cLiamUserInfo

  #region Class: cLiamPermissionResult
  public class cLiamPermissionResult {
    /// <summary>
    /// False by default, so a result is invalid until a provider marks it otherwise.
    /// </summary>
    public bool Valid { get; set; } = false;
    public string UserReference { get; set; } = null;
  }
  #endregion Class: cLiamPermissionResult

  #region Class: cLiamPermissionInfo
  public class cLiamPermissionInfo {
    public cLiamUserInfo User;
    public eLiamAccessRoles AccessRole = eLiamAccessRoles.Read;
    public bool OnlyEffective = false;
  }
  #endregion Class: cLiamPermissionInfo

  #region Class: DataAreaEntryBase (O)
  // Basic Data Area container, used for the GetDataAreas function.
  public class DataAreaEntryBase {
    public string DisplayName { get; set; }
    public string TechnicalName { get; set; }
    public string UID { get; set; }
    public string TargetType { get; set; }
  }
  #endregion Class: DataAreaEntryBase (O)

  #region Class: SecurityGroupEntry (O)
  public class SecurityGroupEntry : DataAreaEntryBase {
    public string Scope { get; set; }
  }
  #endregion Class: SecurityGroupEntry (O)

  #region Class: DataAreaEntry (O)
  // Extended Data Area container, used for the GetDataAreas function if called with the flag "ResolveMemberships" set to true.
  // Here the permission assignments are added to the data container.
  public class DataAreaEntry : DataAreaEntryBase {
    public string Parent { get; set; }
    public string ParentUID { get; set; }
    public string Owner { get; set; }
    public string Write { get; set; }
    public string Read { get; set; }
    public string Traverse { get; set; }
    public string CreatedDate { get; set; }
    public string Level { get; set; }
    public string ConfigurationId { get; set; }
    public string BaseFolder { get; set; } // Used only for NTFS
    public string Description { get; set; }
    public string UniqueId { get; set; }
    public string DataAreaType { get; set; }
  }
  #endregion Class: DataAreaEntry (O)
}
