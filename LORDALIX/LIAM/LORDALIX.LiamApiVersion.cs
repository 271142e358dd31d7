using System;
using System.Linq;
using System.Reflection;

namespace LORDALIX.LIAM {
  /// <summary>
  /// Stores and loads the DLL Versions for all the LIAM providers from the attached version information.
  /// </summary>
  public class LiamApiVersionInfo {
    /// <summary>
    /// Product name of the Liam API
    /// </summary>
    public string ProductName { get; set; } = "- unknown -";

    /// <summary>
    /// Version of the Liam API class
    /// </summary>
    public string ProductVersion { get; set; } = "";
    /// <summary>
    /// Name of the corresponding LIAM data provider class library (LORDALIX.Liam.Ntfs, LORDALIX.Liam.Matrix42, LORDALIX.Liam.Sharepoint, or pass "BaseLibrary")
    /// </summary>
    public string AssemblyName { get; set; } = "- unknown -";

    /// <summary>
    /// Version of the corresponding LIAM data provider class library (LORDALIX.Liam.Ntfs, LORDALIX.Liam.Matrix42, LORDALIX.Liam.Sharepoint, or pass "BaseLibrary")
    /// </summary>
    public string AssemblyVersion { get; set; } = "";


  }

}
