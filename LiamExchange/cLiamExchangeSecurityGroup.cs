/*
 * Data area for a directory security group of the Exchange provider, built from plain strings. The
 * display name fills both names, the SID fills UID and sid, and the group has no children.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace LORDALIX.LIAM
{
	public class cLiamExchangeSecurityGroup : cLiamDataAreaBase
	{
		public readonly cLiamProviderExchange Provider = null;

		public readonly string sid = null;
		public readonly string dn = null;

		public cLiamExchangeSecurityGroup(cLiamProviderExchange Provider, string displayName, string sid, string dn, string objectGuid) : base(Provider)
		{
			this.Provider = Provider;
			TechnicalName = displayName;
			DisplayName = displayName;
			UID = sid;
			this.sid = sid;
			this.dn = dn;
		}

		public override Task<List<cLiamDataAreaBase>> getChildrenAsync(int Depth = -1)
		{
			return Task.FromResult(new List<cLiamDataAreaBase>());
		}
	}
}
