/*
 * Plain data holders for configuration parameters: a list keys entries by string and can nest more
 * lists, and each entry carries a single value or a value list plus a policy string.
 */
using System.Collections.Generic;


namespace LORDALIX.Configuration
{
    public class cConfigHelperParameterList
    {
        public Dictionary<string, cConfigHelperParameterEntry> Items = new Dictionary<string, cConfigHelperParameterEntry>();

        /// <summary>
        /// Starts null rather than empty like Items, so readers must null-check it before use.
        /// </summary>
        public Dictionary<string, cConfigHelperParameterList> SubItems = null;
    }

    public class cConfigHelperParameterEntry
    {
        public string Name   { get; set; } = null;
        public string Value  { get; set; } = null;

        public List<string> ValueList  { get; set; } = null;

        public string Policy { get; set; } = string.Empty;
    }

    public static class cConfigDebugInfo
    {
        static public RegConfigAttribute SmallViewPositionAttribute = null;
    }

    public enum enumConfigPolicy
    {
        Default,
        Mandatory,
        Hidden
    }

}
