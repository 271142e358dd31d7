/*
 * Turns a directory security group result into a data area with no children. The group's display
 * name fills both DisplayName and TechnicalName, and its SID becomes the UID. Its distinguished
 * name and scope are kept in dn and scope.
 */
using LiamAD;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace LORDALIX.LIAM
{
    public class cLiamAdGroup2 : cLiamDataAreaBase
    {
        public readonly cLiamProviderBase Provider = null;
        public readonly string dn = null;
        public readonly string scope = null;


        public cLiamAdGroup2(cLiamProviderBase Provider, cActiveDirectoryBase.cSecurityGroupResult secGroup)
            : base(Provider)
        {
            DisplayName = secGroup.DisplayName;
            UID = secGroup.ID;
            TechnicalName = secGroup.DisplayName;
            this.Provider = Provider;

            this.dn = secGroup.Path;
            // The scope text is the GroupScope name: Global, Universal or Local.
            this.scope = secGroup.Scope.ToString();
        }

        public override Task<List<cLiamDataAreaBase>> getChildrenAsync(int Depth = -1)
        {
            // An AD group has no child areas.
            return Task.FromResult(new List<cLiamDataAreaBase>());
        }
    }
}
