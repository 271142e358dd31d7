using System.DirectoryServices.AccountManagement;

namespace ZalmeNo
{
    /// <summary>
    /// Naming rule for the group of one role and scope; the templates hold {{…}} placeholders and
    /// are resolved in place by SecurityGroups.GenerateNewSecurityGroups.
    /// </summary>
    public class IAM_SecurityGroupTemplate
    {
        public string NamingTemplate = string.Empty;
        public string DescriptionTemplate = string.Empty;
        public string WildcardTemplate = string.Empty;
        public SecurityGroupType Type;
        public GroupScope Scope;
    }
}
