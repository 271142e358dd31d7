/*
 * Tests cLiamProviderExchange through its exchangeManager by creating shared mailboxes,
 * distribution groups and single security groups. It checks the resulting directory objects with
 * raw LDAP reads and checks the data areas loaded by UID. Data configures one Universal naming
 * convention and one custom tag per Exchange role. LoggedOn waits for the directory logon that the
 * constructor starts. Unique keeps object names distinct, so repeated runs against the same domain
 * do not collide. Grants and revokes are checked both by their return values and by the group
 * members or send-as holders seen afterwards.
 */
using System;
using System.DirectoryServices;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Liam.Tests.Common;
using LiamAD;
using LORDALIX.LIAM;
using Xunit;

namespace Liam.Tests.Exchange
{
	/// <summary>The Exchange plug-in against the Exchange stand-in and the Samba domain; new objects go to the Liam OU.</summary>
	public class ExchangeTests
	{
		/// <summary>
		/// Bob exists in the domain and Nobody does not, so every grant to Nobody is expected to be
		/// refused.
		/// </summary>
		static readonly cLiamUserInfo Bob = new cLiamUserInfo { UserPrincipalName = "bob@liam.test" };
		static readonly cLiamUserInfo Nobody = new cLiamUserInfo { UserPrincipalName = "nobody@liam.test" };
		/// <summary>
		/// The DN that Bob's Owner grant adds to a distribution group's member attribute and that
		/// the revoke removes.
		/// </summary>
		static readonly string BobDn = "CN=Bob Member,CN=Users," + TestDomain.BaseDN;

		static cLiamProviderData Data()
		{
			var Data = new cLiamProviderData
			{
				ProviderType = eLiamProviderTypes.Exchange,
				RootPath = "http://" + TestDomain.Domain + "/PowerShell",
				Domain = TestDomain.Domain,
				GroupPath = TestDomain.GroupPath,
				Credential = new cLiamCredential { Identification = TestDomain.User, Secret = TestDomain.Password }
			};
			foreach (var Role in new[] { eLiamAccessRoles.ExchangeSMBFullAccess, eLiamAccessRoles.ExchangeSMBSendAs, eLiamAccessRoles.ExchangeSMBOwner, eLiamAccessRoles.ExchangeMLMember, eLiamAccessRoles.ExchangeMLOwner })
			{
				Data.NamingConventions.Add(new cLiamNamingConvention { AccessRole = Role, Scope = eLiamAccessRoleScopes.Universal, NamingTemplate = "{{ADGroupPrefix}}{{NAME}}{{_LOOP}}{{GROUPTYPEPOSTFIX}}", DescriptionTemplate = "{{NAME}}" });
				// Strips the first eight characters ("Exchange") from the role name, so
				// ExchangeSMBFullAccess gives the tag "_SMBFullAccess", the suffix the created
				// group names end with.
				Data.CustomTags[Role.ToString()] = "_" + Role.ToString().Substring(8);
			}
			// Prefix of every created group name, for example EX_Mbx x3f9a01c2_SMBOwner.
			Data.CustomTags["ADGroupPrefix"] = "EX_";
			return Data;
		}

		/// <summary>The provider once the directory logon its constructor starts has finished.</summary>
		static cLiamProviderExchange LoggedOn()
		{
			var Provider = new cLiamProviderExchange(new cLiamConfiguration(), Data());
			// The constructor starts the logon without waiting for it. The private
			// activeDirectoryBase field is read by reflection and polled until adContext is set,
			// for up to 30 seconds. Renaming that field breaks every test that uses this helper.
			var Directory = (cActiveDirectoryBase)typeof(cLiamProviderExchange).GetField("activeDirectoryBase", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Provider);
			Assert.True(SpinWait.SpinUntil(() => Directory.adContext != null, 30000));
			return Provider;
		}

		/// <summary>
		/// An "x" followed by the first eight hex digits of a new GUID, for example x3f9a01c2.
		/// </summary>
		static string Unique() => "x" + Guid.NewGuid().ToString("N").Substring(0, 8);
		/// <summary>
		/// Reads the object's properties straight over LDAP with the test credentials, without
		/// going through the provider.
		/// </summary>
		static PropertyCollection Entry(string Dn) => new DirectoryEntry("LDAP://" + TestDomain.Domain + "/" + Dn, TestDomain.User, TestDomain.Password).Properties;

		[Fact]
		public async Task CreateInstance_LoadsPlugin_WhoseLogonTheLicenceRefuses()
		{
			// Even with TestLicense.EnsureCreated run first, the plug-in type loads but its logon
			// is refused with a licence error code. After that, listing data areas gives an empty
			// result and loading by UID gives null.
			TestLicense.EnsureCreated();

			cLiamProviderBase Provider = cLiamProviderBase.CreateInstance(new cLiamConfiguration(), Data());

			Assert.IsType<cLiamProviderExchange>(Provider);
			Assert.False(await Provider.LogonAsync());
			Assert.Equal("EXCH_LOGON_LICENSE_INVALID", ((cLiamProviderExchange)Provider).GetLastErrorCode());
			Assert.Empty(await Provider.getDataAreasAsync());
			Assert.Null(await Provider.LoadDataArea("601|mbx@liam.test"));
		}

		[Fact]
		public async Task SharedMailbox_CreatedWithGroups_LoadedByUid_GrantAndRevoke()
		{
			var Provider = LoggedOn();
			string Name = Unique();

			// Item1 is the mailbox identity. Item2 holds one tuple per role, in the order
			// FullAccess, SendAs, Owner: role name, group SID, group name, group DN.
			var Created = Provider.exchangeManager.CreateSharedMailboxWithOwnershipGroups("Mbx " + Name, Name);

			var Groups = Created.Item2;
			Assert.Equal(new[] { "ExchangeSMBFullAccess", "ExchangeSMBSendAs", "ExchangeSMBOwner" }, Groups.Select(g => g.Item1));
			Assert.Equal(new[] { "FullAccess", "SendAs", "Owner" }.Select(s => $"EX_Mbx {Name}_SMB{s}"), Groups.Select(g => g.Item3));
			// The Owner group, at index 2, is the managedBy of both other groups.
			Assert.Equal(Groups[2].Item4, Entry(Groups[0].Item4)["managedBy"].Value);
			Assert.Equal(Groups[2].Item4, Entry(Groups[1].Item4)["managedBy"].Value);
			Assert.Equal("-2147483640", Entry(Groups[0].Item4)["groupType"].Value);

			// Loads by mail address; the resulting UID carries the "601|" prefix, where
			// distribution groups carry "602|".
			var Area = await cLiamExchangeSharedMailbox.Load(Provider, Name + "@liam.test");
			Assert.Equal($"601|{Name}@liam.test", Area.UID);
			Assert.Equal(Created.Item1.ToString(), Area.TechnicalName);
			Assert.Equal(Groups.Select(g => g.Item2), new[] { Area.FullAccessGroupSid, Area.SendAsGroupSid, Area.OwnerGroupIdentifier });
			Assert.Empty(await Area.GetOwnersAsync());

			Assert.True((await Area.GrantPermissionAsync(Bob, eLiamAccessRoles.ExchangeSMBFullAccess)).Valid);
			Assert.True((await Area.GrantPermissionAsync(Bob, eLiamAccessRoles.ExchangeSMBSendAs)).Valid);
			// A shared mailbox refuses the plain Owner role, and a user unknown to the domain is
			// refused even for FullAccess.
			Assert.False((await Area.GrantPermissionAsync(Bob, eLiamAccessRoles.Owner)).Valid);
			Assert.False((await Area.GrantPermissionAsync(Nobody, eLiamAccessRoles.ExchangeSMBFullAccess)).Valid);
			// Granting Owner was refused, so Bob appears as owner because of his FullAccess or
			// SendAs grant.
			Assert.Equal("bob@liam.test", Assert.Single(await Area.GetOwnersAsync()).UserPrincipalName);
			Assert.Equal("bob", Assert.Single(Provider.exchangeManager.GetSendAsPermissionMembers(Area.TechnicalName)).Properties["SamAccountName"].Value);

			Assert.True(await Area.RevokePermissionAsync(Bob, eLiamAccessRoles.ExchangeSMBFullAccess));
			Assert.True(await Area.RevokePermissionAsync(Bob, eLiamAccessRoles.ExchangeSMBSendAs));
			// A second revoke of the same role returns false because Bob no longer holds it.
			Assert.False(await Area.RevokePermissionAsync(Bob, eLiamAccessRoles.ExchangeSMBSendAs));
			Assert.Empty(await Area.GetOwnersAsync());
			Assert.Empty(Provider.exchangeManager.GetSendAsPermissionMembers(Area.TechnicalName));
		}

		[Fact]
		public async Task DistributionGroup_CreatedWithGroups_LoadedByUid_OwnershipGrantAndRevoke()
		{
			var Provider = LoggedOn();
			// Dn is the distribution group itself, created directly under GroupPath.
			string Name = Unique(), Dn = $"CN=List {Name}," + TestDomain.GroupPath;

			var Created = Provider.exchangeManager.CreateDistributionGroupWithOwnershipGroups("List " + Name, Name);

			var Groups = Created.Item2;
			Assert.Equal(new[] { "ExchangeMLMember", "ExchangeMLOwner" }, Groups.Select(g => g.Item1));
			Assert.Equal(new[] { $"EX_List {Name}_MLMember", $"EX_List {Name}_MLOwner" }, Groups.Select(g => g.Item3));
			// The owner group manages both the member group and the list, and the member group is
			// the list's only member.
			Assert.Equal(Groups[1].Item4, Entry(Groups[0].Item4)["managedBy"].Value);
			Assert.Equal(Groups[1].Item4, Entry(Dn)["managedBy"].Value);
			Assert.Equal(new[] { Groups[0].Item4 }, Entry(Dn)["member"].Cast<string>());

			var Area = await cLiamExchangeDistributionGroup.Load(Provider, Name + "@liam.test");
			Assert.Equal($"602|{Name}@liam.test", Area.UID);
			Assert.Equal(Created.Item1.ToString(), Area.TechnicalName);
			Assert.Equal(Groups.Select(g => g.Item2), new[] { Area.MemberGroupSid, Area.OwnerGroupIdentifier });
			// The single owner entry is the member group, carrying its SID and its group name.
			var Owner = Assert.Single(await Area.GetOwnersAsync());
			Assert.Equal(Groups[0].Item2, Owner.SID);
			Assert.Equal(Groups[0].Item3, Owner.DisplayName);

			// A distribution group refuses Write and grants only Owner, and the Owner grant puts
			// Bob's DN straight into the list's member attribute.
			Assert.False((await Area.GrantPermissionAsync(Bob, eLiamAccessRoles.Write)).Valid);
			Assert.True((await Area.GrantPermissionAsync(Bob, eLiamAccessRoles.Owner)).Valid);
			Assert.False((await Area.GrantPermissionAsync(Nobody, eLiamAccessRoles.Owner)).Valid);
			Assert.Contains(BobDn, Entry(Dn)["member"].Cast<string>());
			Assert.True(await Area.RevokePermissionAsync(Bob, eLiamAccessRoles.Owner));
			Assert.False(await Area.RevokePermissionAsync(Bob, eLiamAccessRoles.Owner));
			Assert.DoesNotContain(BobDn, Entry(Dn)["member"].Cast<string>());
		}

		[Fact]
		public void SecurityGroup_NamedAndDescribedByTheConvention()
		{
			string Name = Unique();

			// The ExchangeMLMember convention yields prefix, name and role tag as both CN and
			// sAMAccountName, and the third argument ends up as the description.
			Assert.True(LoggedOn().exchangeManager.CreateSecurityGroup(eLiamAccessRoles.ExchangeMLMember, Name, "List " + Name));

			var Group = Entry($"CN=EX_{Name}_MLMember," + TestDomain.GroupPath);
			Assert.Equal($"EX_{Name}_MLMember", Group["sAMAccountName"].Value);
			Assert.Equal("List " + Name, Group["description"].Value);
		}

		[Fact]
		public void TakenName_EndsInTheReportedError()
		{
			var Manager = LoggedOn().exchangeManager;
			string Name = Unique();
			Manager.CreateSharedMailboxWithOwnershipGroups("Mbx " + Name, Name);

			// This overload returns null instead of a result and reports a code and the server's
			// message through out parameters. Reusing the display name with a new alias fails
			// because the name is taken.
			Assert.Null(Manager.CreateSharedMailboxWithOwnershipGroups("Mbx " + Name, Name + "b", null, null, out string Code, out string Message));

			Assert.Equal("EXCH_SHAREDMAILBOX_CREATE_FAILED", Code);
			Assert.Contains($"The name \"Mbx {Name}\" is already being used", Message);
		}
	}
}
