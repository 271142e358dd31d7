using System;
using LORDALIX.Matrix42.ServerInfo;

namespace Liam.Tests
{
	/// <summary>
	/// The hosts (Web API, workflow activities, the programs) create the product licence before any
	/// provider runs. No licence string verifies here, so it refuses.
	/// </summary>
	public static class TestLicense
	{
		public const string LiamProductGuid = "28757DE2-690F-4D3B-9AB7-4AB7FB630901";

		public static void EnsureCreated()
		{
			if (cLORDALIXLicenseM42ESM.Instance == null)
				new cLORDALIXLicenseM42ESM(new Guid(LiamProductGuid));
		}
	}
}
