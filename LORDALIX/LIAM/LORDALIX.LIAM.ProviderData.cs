/*
 * Holds one provider's connection, filter and naming-convention settings, copies them between
 * instances and fills "{{key}}" placeholders from CustomTags. Copy assigns the listed properties
 * one by one, and both the copy constructor and Clone go through it. Reference-typed values such
 * as Credential, the tag dictionaries and the naming-convention list are assigned, not duplicated,
 * so a clone shares them with its source. ReplaceCustomTags rewrites the templates in place, and
 * CreateInstance calls it once the provider instance has been created.
 */
using System;
using System.Collections.Generic;

namespace LORDALIX.LIAM {
  #region Class: cLiamProviderData
  public class cLiamProviderData : ICloneable {
    public static void Copy(cLiamProviderData From, cLiamProviderData To) {
      To.ProviderType = From.ProviderType;
      To.Domain = From.Domain;
      To.RootPath = From.RootPath;
      // The same credential object is assigned, so changing its Secret through one instance is
      // seen through the other.
      To.Credential = From.Credential;
      To.MaxDepth = From.MaxDepth;

      To.GroupStrategy = From.GroupStrategy;
      To.DataAreaFilter = From.DataAreaFilter;
      To.DataAreaRegEx = From.DataAreaRegEx;
      To.GroupFilter = From.GroupFilter;
      To.GroupRegEx = From.GroupRegEx;
      To.GroupPath = From.GroupPath;

      // Sharing these collections means ReplaceCustomTags on a clone also edits the naming
      // conventions its source sees.
      To.CustomTags = From.CustomTags;
      To.AdditionalConfiguration = From.AdditionalConfiguration;

      To.NamingConventions = From.NamingConventions;
    }

    #region Properties
    public eLiamProviderTypes ProviderType { get; set; } = eLiamProviderTypes.Unknown;
    public string Domain { get; set; } = "";
    public string RootPath { get; set; } = "";
    public cLiamCredential Credential { get; set; } = null;
    public int MaxDepth { get; set; } = 1;

    public eLiamGroupStrategies GroupStrategy { get; set; } = eLiamGroupStrategies.None;
    public string DataAreaFilter { get; set; } = "";
    public string DataAreaRegEx { get; set; } = "";
    public string GroupFilter { get; set; } = "";
    public string GroupRegEx { get; set; } = "";
    public string GroupPath { get; set; } = "";

    public string OwnerGroupGlobal { get; set; } = "";
    public string OwnerGroupLocal { get; set; } = "";
    public string WriteGroupGlobal { get; set; } = "";
    public string WriteGroupLocal { get; set; } = "";
    public string ReadGroupGlobal { get; set; } = "";
    public string ReadGroupLocal { get; set; } = "";
    public string TraverseGroup { get; set; } = "";

    public List<cLiamNamingConvention> NamingConventions { get; set; } = new List<cLiamNamingConvention>();
    /// <summary>
    /// Keys compare without regard to case, so adding "Site" after "site" is a duplicate key.
    /// </summary>
    public Dictionary<string, string> CustomTags { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Additional configuration data
    /// </summary>
    public Dictionary<string, string> AdditionalConfiguration { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    #endregion

    /// <summary>
    /// Empty constructor
    /// </summary>
    public cLiamProviderData() {

    }

    /// <summary>
    /// Copy constructor
    /// </summary>
    /// <param name="PD">Source Instance</param>
    public cLiamProviderData(cLiamProviderData PD) {
      Copy(PD, this);
    }

    /// <summary>
    /// Clone returns object, so callers cast it back; it is the same shallow copy the copy
    /// constructor makes.
    /// </summary>
    public object Clone() {
      return new cLiamProviderData(this);
    }

    public void ReplaceCustomTags() {
      foreach (KeyValuePair<string, string> Tag in CustomTags) {
        string FindTag = Tag.Key;
        foreach (var NC in NamingConventions) {
          // The two scope tags fill the shared "{{SCOPETAG}}" placeholder, each only in
          // conventions of its own scope. With tag Filesystem_GroupGlobalTag = "G", a Global
          // convention "x-{{SCOPETAG}}" becomes "x-G", while a DomainLocal convention keeps
          // "{{SCOPETAG}}" for this tag.
          if ((Tag.Key == "Filesystem_GroupDomainLocalTag" && NC.Scope == eLiamAccessRoleScopes.DomainLocal)
              || (Tag.Key == "Filesystem_GroupGlobalTag" && NC.Scope == eLiamAccessRoleScopes.Global)) {
            FindTag = "SCOPETAG";
          } else {
            FindTag = Tag.Key;
          }
          // string.Replace matches case-sensitively, so "{{site}}" is not filled by a tag stored
          // as "Site".
          NC.DescriptionTemplate = NC.DescriptionTemplate.Replace("{{" + FindTag + "}}", Tag.Value);
          NC.NamingTemplate = NC.NamingTemplate.Replace("{{" + FindTag + "}}", Tag.Value);
          NC.Wildcard = NC.Wildcard.Replace("{{" + FindTag + "}}", Tag.Value);
        }
        // GroupFilter always looks for the tag's own key, never SCOPETAG.
        GroupFilter = GroupFilter.Replace("{{" + Tag.Key + "}}", Tag.Value);
      }
    }
  }
  /// <summary>
  /// Credential Information
  /// </summary>
  public class cLiamCredential {
    public string Domain { get; set; } = "";
    public string Identification { get; set; } = "";
    public string Secret { get; set; } = "";
  }

  #region Class: cLiamNamingConvention
  public class cLiamNamingConvention {
    public eLiamProviderTypes? ProviderType {
      get {
        return _ProviderType;
      }
      set {
        _ProviderType = value;
      }
    }
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string NamingTemplate { get; set; } = "";
    public string DescriptionTemplate { get; set; } = "";
    public string Wildcard { get; set; } = "";
    public eLiamAccessRoles AccessRole { get; set; } = eLiamAccessRoles.Read;
    public eLiamAccessRoleScopes Scope { get; set; } = eLiamAccessRoleScopes.Unknown;

    /// <summary>
    /// Hides the backing field in the debugger, which shows ProviderType instead.
    /// </summary>
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private eLiamProviderTypes? _ProviderType = null;
  }
  #endregion Class: cLiamNamingConvention

#endregion
}
