using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.Security.AccessControl;

namespace ZalmeNo
{
    /// <summary>
    /// One directory group of a data area, as generated from a template or read from the
    /// directory; serialised to XML with the SecurityGroups list.
    /// </summary>
    public class IAM_SecurityGroup
    {
        public string Name = string.Empty;
        public string description = string.Empty;
        public string technicalName = string.Empty;
        public string UID = string.Empty;
        public string Parent = string.Empty;
        public int targetTyp = 0;
        public FileSystemRights rights;
        public GroupScope Scope;
        public SecurityGroupType securityGroupType;
        /// <summary>
        /// Groups put into this group when it is created (the global groups of a domain-local one).
        /// </summary>
        public List<IAM_SecurityGroup> memberGroups = new List<IAM_SecurityGroup>();
    }
}
