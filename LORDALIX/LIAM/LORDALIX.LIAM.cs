using LORDALIX.Logging;
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace LORDALIX.LIAM {
  /// <summary>
  /// Holds a provider together with the time after which the entry is no longer valid.
  /// </summary>
  public class ProviderCacheEntry {
    public Guid ID;
    public Guid ObjectID;
    public DateTime ValidUntil;
    public cLiamProviderBase Provider;
  }


  /// <summary>
  /// Defines the available target types:
  /// NTFS = all NTFS filesystems. Out of this group there are the 2 special sources Share and Folder defined for more details.
  /// AD = CN=Users within AD based on the NTFS roots.
  /// Exchange = placeholder for future releases
  /// Sharepoint = Sharpoint CRUD
  /// Matrix42 = Empuls data sync from DB
  /// </summary>
  public enum eLiamProviderTypes {
    /// <summary>
    /// The numbers are stable identifiers; the enum names are used in plug-in file names.
    /// </summary>
    Unknown = 0,
    Ntfs = 1,
    Sharepoint = 2,
    Matrix42 = 3,
    MsTeams = 4,
    ActiveDirectory = 5,
    Exchange = 6
  }

  public enum eLiamDataAreaTypes {
    /// <summary>
    /// The hundreds digit matches the provider type number. For example, 401–403 belong to MsTeams
    /// (4) and 501 to ActiveDirectory (5).
    /// </summary>
    Unknown = 0,
    NtfsShare = 101,
    NtfsFolder = 102,
    MsTeamsTeam = 401,
    MsTeamsChannel = 402,
    MsTeamsFolder = 403,
    ActiveDirectoryGroup = 501,
    ExchangeSharedMailbox = 601,
    ExchangeDistributionGroup = 602
  }

  /// <summary>
  /// Defines the available group strategies:
  /// 
  /// None = No group strategy
  /// 
  /// AGP = (Microsoft) Account to Group Pattern
  /// 
  /// AGDLP = Account to Global Group to (Domain) Local Group Pattern
  /// </summary>
  public enum eLiamGroupStrategies {
    /// <summary>
    /// None and Ntfs_AGP share the value 0, so they compare equal and cannot be told apart at
    /// runtime.
    /// </summary>
    None = 0,
    Ntfs_AGP = 0,
    Ntfs_AGDLP = 1
  }

  /// <summary>
  /// Defines the available permission types:
  /// </summary>
  public enum eLiamAccessRoles {
    // minor right types for GUI

    Owner = 1,
    /// <summary>
    /// The basic roles 1–4 are used for data-area permissions.
    /// </summary>
    Write = 2,
    Read = 3,
    Traverse = 4,

    // elevated right types for application groups (e.g for HR, QM, SE etc.) and Admin Roles

    ADOwner = 110,
    /// <summary>
    /// Directory and mailbox roles are grouped in ranges of 100 and above, kept apart from the
    /// basic roles.
    /// </summary>
    ADMember = 100,
    ExchangeMLMember = 200,
    ExchangeMLOwner = 210,
    ExchangeSMBFullAccess = 250,
    ExchangeSMBSendAs = 260,
    ExchangeSMBOwner = 270
  }
  
  /// <summary>
  /// Matched against naming conventions to choose which scope tag fills "{{SCOPETAG}}".
  /// </summary>
  public enum eLiamAccessRoleScopes {
    Unknown = 0,
    Universal = 1,
    Global = 2,
    DomainLocal = 3
  }

  public class LiamDataAreaEntry {
    public string DisplayName { get; set; } = "";
    public string UID { get; set; } = "";
    public bool SupportsPermissions { get; set; } = false;

  }
}
