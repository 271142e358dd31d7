using System.Collections.Generic;
using System.Threading.Tasks;
using LiamAD;

namespace LORDALIX.LIAM
{
    /// <summary>
    /// A directory group found by the NTFS provider: the group's name is TechnicalName and
    /// DisplayName, its SID the UID, its distinguished name dn.
    /// </summary>
    public class cLiamAdGroup : cLiamDataAreaBase
    {
        public readonly string dn = null;
        public readonly string scope = null;

        public cLiamAdGroup(cLiamProviderNtfs Provider, cActiveDirectoryBase.cSecurityGroupResult secGroup) : base(Provider)
        {
            DisplayName = secGroup.DisplayName;
            TechnicalName = secGroup.DisplayName;
            UID = secGroup.ID;
            dn = secGroup.Path;
            scope = secGroup.Scope.ToString();
        }

        /// <summary>
        /// A group has no child areas.
        /// </summary>
        public override Task<List<cLiamDataAreaBase>> getChildrenAsync(int Depth = -1)
        {
            return Task.FromResult(new List<cLiamDataAreaBase>());
        }
    }
}
