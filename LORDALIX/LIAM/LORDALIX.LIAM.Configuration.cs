namespace LORDALIX.LIAM {
  /// <summary>
  /// Save LIAM configuration parameters
  /// </summary>
  public class cLiamConfiguration {

    /// <summary>
    /// Constructor
    /// </summary>
    public cLiamConfiguration() {

    }
  }
}
