using System;
using LiamAD;

namespace Liam.Tests.Common
{
	/// <summary>
	/// The Samba test domain that stubs/samba/start.sh provisions, read from the variables of
	/// stubs/samba/settings.sh with the same defaults; also hands the directory stand-ins the
	/// server and credentials of server-less calls.
	/// </summary>
	public static class TestDomain
	{
		public static readonly string Domain = Setting("LIAM_AD_DOMAIN", "localhost");
		public static readonly string Realm = Setting("LIAM_AD_REALM", "LIAM.TEST");
		public static readonly string Netbios = Setting("LIAM_AD_NETBIOS", "LIAM");
		public static readonly string BaseDN = Setting("LIAM_AD_BASEDN", "DC=liam,DC=test");
		public static readonly string GroupPath = Setting("LIAM_AD_GROUPPATH", "OU=Liam," + BaseDN);
		public static readonly string User = Setting("LIAM_AD_USER", "Administrator@" + Realm);
		public static readonly string Password = Setting("LIAM_AD_PASSWORD", "Liam.Test.2024");

		static TestDomain()
		{
			Environment.SetEnvironmentVariable("USERDNSDOMAIN", Setting("USERDNSDOMAIN", Domain));
			Environment.SetEnvironmentVariable("LIAM_AD_USER", User);
			Environment.SetEnvironmentVariable("LIAM_AD_PASSWORD", Password);
		}

		static string Setting(string Name, string Default) => Environment.GetEnvironmentVariable(Name) is string Value && Value.Length > 0 ? Value : Default;

		public static cADLogonInfo LogonInfo(string Secret = null) => new cADLogonInfo { Domain = Domain, User = User, UserSecret = Secret ?? Password, TargetGroupPath = GroupPath };
	}
}
