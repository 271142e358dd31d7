/*
 * Runs the Active Directory plug-in against the seeded Samba domain. Each test builds providers
 * from cLiamProviderData, through the plug-in factory or directly, and logs them on. It then
 * checks the provider's results and reads created objects straight from the directory with Entry
 * and Sid. Created groups stay in the domain, so service-group tests use a fresh name each run.
 */
using System;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;
using Liam.Tests.Common;
using LiamAD;
using LORDALIX.LIAM;
using Xunit;
using static LiamAD.cActiveDirectoryBase;

namespace Liam.Tests.ActiveDirectory
{
	/// <summary>The AD plug-in against the seeded Samba domain; service groups go to CN=Users.</summary>
	public class AdProviderTests
	{
		static readonly string Users = "CN=Users," + TestDomain.BaseDN;

		/// <summary>
		/// A null Secret falls back to the seeded password, so only a passed secret can make logon
		/// fail.
		/// </summary>
		static cLiamProviderData Data(string GroupPath, string Secret = null) => new cLiamProviderData
		{
			ProviderType = eLiamProviderTypes.ActiveDirectory,
			Domain = TestDomain.Domain,
			GroupPath = GroupPath,
			Credential = new cLiamCredential { Identification = TestDomain.User, Secret = Secret ?? TestDomain.Password }
		};

		static async Task<cLiamProviderAD> LoggedOn(cLiamProviderData Data)
		{
			// The factory returns the base type; this cast throws if it loaded anything other than
			// the AD plug-in.
			var Provider = (cLiamProviderAD)cLiamProviderBase.CreateInstance(new cLiamConfiguration(), Data);
			Assert.True(await Provider.LogonAsync(false));
			return Provider;
		}

		/// <summary>
		/// Binds to the server directly with the test credentials, apart from the provider, so
		/// assertions see what actually landed in the directory.
		/// </summary>
		static DirectoryEntry Entry(string Dn) => new DirectoryEntry("LDAP://" + TestDomain.Domain + "/" + Dn, TestDomain.User, TestDomain.Password);
		/// <summary>
		/// objectSid holds the binary SID; this gives its S-1-5-… string form, the form
		/// GetMembersAsync keys members by.
		/// </summary>
		static string Sid(string Dn) => new SecurityIdentifier((byte[])Entry(Dn).Properties["objectSid"].Value, 0).Value;

		[Fact]
		public async Task CreateInstance_LoadsPlugin_WhoseEntryPointsTheLicenceRefuses()
		{
			TestLicense.EnsureCreated();

			// Typed as the program holds it: on a cLiamProviderAD reference, LogonAsync() binds to LogonAsync(bool = false).
			cLiamProviderBase Provider = cLiamProviderBase.CreateInstance(new cLiamConfiguration(), Data(TestDomain.GroupPath));
			Assert.IsType<cLiamProviderAD>(Provider);

			// With the licence refused, logon fails and the three data calls return empty or null
			// instead of throwing.
			Assert.False(await Provider.LogonAsync());
			Assert.Equal("License not valid", Provider.GetLastErrorMessage());
			Assert.Empty(await Provider.getDataAreasAsync());
			Assert.Empty(await Provider.getSecurityGroupsAsync("(cn=*)"));
			Assert.Null(await Provider.LoadDataArea(TestDomain.GroupPath));
		}

		[Theory]
		[InlineData(null, true)]
		[InlineData("wrong", false)]
		public async Task Logon_AgainstSamba(string Secret, bool Expected)
		{
			var Provider = new cLiamProviderAD(new cLiamConfiguration(), Data(TestDomain.GroupPath, Secret));

			Assert.Equal(Expected, await Provider.LogonAsync(false));
			// adContext is set only by a successful logon, so it follows the expected result.
			Assert.Equal(Expected, Provider.activeDirectoryBase.adContext != null);
		}

		[Fact]
		public async Task GroupArea_Owners_ThroughManagedByOrOwnerRef()
		{
			var Provider = await LoggedOn(Data(TestDomain.GroupPath));
			var Groups = (await Provider.activeDirectoryBase.RequestSecurityGroupsListAsync("(cn=LIAM_Projects_*)")).Values.ToDictionary(g => g.DisplayName);
			var Area = new cLiamAdGroupAsDataArea(Provider, (cSecurityGroupResult)Groups["LIAM_Projects_Member"]);

			Assert.Equal("alice@liam.test", Assert.Single(await Area.GetOwnersAsync()).UserPrincipalName);
			// Pointing OwnerRef at the area's own UID changes where owners are read from: alice
			// before, bob after.
			Area.OwnerRef = Area.UID;
			Assert.Equal("bob@liam.test", Assert.Single(await Area.GetOwnersAsync()).UserPrincipalName);
			Assert.Empty(await new cLiamAdGroupAsDataArea(Provider, (cSecurityGroupResult)Groups["LIAM_Projects_Owner"]).GetOwnersAsync());
			Assert.Empty(await Area.getChildrenAsync(1));
		}

		/// <summary>
		/// Both roles share one template, and {{GROUPTYPEPOSTFIX}} takes the tag named after the
		/// role. Name ab12cd34 gives SVC_ab12cd34_O and SVC_ab12cd34_M, with {{_LOOP}} empty on the
		/// first try.
		/// </summary>
		static cLiamProviderData ServiceData(string GroupPath = null)
		{
			var Data = AdProviderTests.Data(GroupPath ?? Users);
			foreach (var Role in new[] { eLiamAccessRoles.ADOwner, eLiamAccessRoles.ADMember })
				Data.NamingConventions.Add(new cLiamNamingConvention { AccessRole = Role, NamingTemplate = "{{ADGroupPrefix}}{{NAME}}{{_LOOP}}{{GROUPTYPEPOSTFIX}}" });
			Data.CustomTags["ADGroupPrefix"] = "SVC_";
			Data.CustomTags["ADOwner"] = "_O";
			Data.CustomTags["ADMember"] = "_M";
			return Data;
		}

		[Fact]
		public async Task CreateServiceGroups_OwnerAndMemberGroupsWithManagerAndMembers()
		{
			var Provider = await LoggedOn(ServiceData());
			string Name = Guid.NewGuid().ToString("N").Substring(0, 8);
			string Alice = Sid("CN=Alice Owner," + Users), Bob = Sid("CN=Bob Member," + Users);

			// The invalid member entry is skipped without failing the call; only Bob ends up in
			// the member group.
			var Result = Provider.CreateServiceGroups(Name, "Service", eLiamAccessRoleScopes.DomainLocal, ADServiceGroupCreator.ADGroupType.Security, new[] { Alice }, new[] { Bob, "not a SID" });

			// Each tuple is role, group ID, account name and distinguished name, owner first.
			Assert.Equal(new[] { "ADOwner", "ADMember" }, Result.Select(t => t.Item1));
			Assert.Equal(new[] { $"SVC_{Name}_O", $"SVC_{Name}_M" }, Result.Select(t => t.Item3));
			var Groups = await Provider.activeDirectoryBase.RequestSecurityGroupsListAsync($"(cn=SVC_{Name}_*)");
			var Owner = (cSecurityGroupResult)Groups[Result[0].Item2];
			var Member = (cSecurityGroupResult)Groups[Result[1].Item2];
			Assert.Equal(Result[0].Item4, Owner.Path);
			Assert.Equal(Owner.ID, Member.ManagedBySID);
			Assert.Equal("Service", Member.Description);
			Assert.Equal(GroupScope.Local, Member.Scope);
			Assert.Equal("-2147483644", Entry(Member.Path).Properties["groupType"].Value);
			Assert.Equal(Alice, (await Provider.activeDirectoryBase.GetMembersAsync(Owner.ID)).Keys.Single());
			Assert.Equal(Bob, (await Provider.activeDirectoryBase.GetMembersAsync(Member.ID)).Keys.Single());
		}

		[Fact]
		public async Task CreateServiceGroups_TakenName_NextSuffixOrRefused()
		{
			// Creating groups before any logon throws.
			Assert.Throws<InvalidOperationException>(() => new cLiamProviderAD(new cLiamConfiguration(), Data(Users)).CreateServiceGroups("x"));
			var Provider = await LoggedOn(ServiceData());
			string Name = Guid.NewGuid().ToString("N").Substring(0, 8);
			Provider.CreateServiceGroups(Name);

			// The unsuffixed names are taken, so {{_LOOP}} becomes _1.
			var Second = Provider.CreateServiceGroups(Name, gruppenbereich: eLiamAccessRoleScopes.Universal);

			Assert.Equal(new[] { $"SVC_{Name}_1_O", $"SVC_{Name}_1_M" }, Second.Select(t => t.Item3));
			// With only the Universal scope passed, the owner and member groups get different
			// groupType values.
			Assert.Equal("-2147483640", Entry(Second[0].Item4).Properties["groupType"].Value);
			Assert.Equal("8", Entry(Second[1].Item4).Properties["groupType"].Value);
			// Account names are unique in the whole domain, so names taken in CN=Users are taken for another container too.
			var Elsewhere = (await LoggedOn(ServiceData(TestDomain.GroupPath))).CreateServiceGroups(Name);
			Assert.Equal(new[] { $"SVC_{Name}_2_O", $"SVC_{Name}_2_M" }, Elsewhere.Select(t => t.Item3));
			// Without {{_LOOP}} a taken name cannot be varied, so creation is refused.
			Provider.NamingConventions.ForEach(nc => nc.NamingTemplate = nc.NamingTemplate.Replace("{{_LOOP}}", ""));
			Assert.Throws<InvalidOperationException>(() => Provider.CreateServiceGroups(Name));
		}
	}
}
