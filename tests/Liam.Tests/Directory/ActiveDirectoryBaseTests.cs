/*
 * Tests cActiveDirectoryBase against a seeded domain. LoggedOn gives each group and member test an
 * instance that is already bound. Those tests list groups by LDAP filter, look up members by group
 * SID and resolve managedBy. Dn builds group distinguished names under TestDomain.GroupPath. The
 * tests compare those names with Path values and pass them back into filters and managed-by
 * queries.
 */
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Threading.Tasks;
using Liam.Tests.Common;
using LiamAD;
using Xunit;
using static LiamAD.cActiveDirectoryBase;

namespace Liam.Tests.DirectoryAccess
{
	/// <summary>cActiveDirectoryBase against the seeded Samba domain (stubs/samba/seed.ldif).</summary>
	public class ActiveDirectoryBaseTests
	{
		/// <summary>
		/// For example, Dn("LIAM_Projects_DL") gives "CN=LIAM_Projects_DL," followed by GroupPath.
		/// </summary>
		static string Dn(string Cn) => "CN=" + Cn + "," + TestDomain.GroupPath;

		/// <summary>
		/// Fails the calling test at once if logon is refused, so later assertions never run
		/// against an unbound instance.
		/// </summary>
		static async Task<cActiveDirectoryBase> LoggedOn()
		{
			var AD = new cActiveDirectoryBase();
			Assert.True(await AD.LogonAsync(TestDomain.LogonInfo()));
			return AD;
		}

		[Fact]
		public async Task Logon_DomainCredentials_BindsContextAndGroupPath()
		{
			var AD = await LoggedOn();

			Assert.NotNull(AD.adContext);
			Assert.Equal(TestDomain.GroupPath, AD.directoryEntry.Properties["distinguishedName"].Value);
		}

		[Fact]
		public async Task Logon_WrongPassword_RefusedWithoutContext()
		{
			var AD = new cActiveDirectoryBase();

			Assert.False(await AD.LogonAsync(TestDomain.LogonInfo("wrong")));
			Assert.Null(AD.adContext);
		}

		[Fact]
		public async Task GroupList_ByFilter_CarriesSidScopePathAndManagedBy()
		{
			var AD = await LoggedOn();

			// Cast throws if any value is not a cSecurityGroupResult, and ToDictionary throws if
			// two groups share a display name.
			var Groups = (await AD.RequestSecurityGroupsListAsync("(cn=LIAM_Projects_*)")).Values.Cast<cSecurityGroupResult>().ToDictionary(g => g.DisplayName);

			Assert.Equal(new[] { "LIAM_Projects_DL", "LIAM_Projects_Member", "LIAM_Projects_Owner" }, Groups.Keys.OrderBy(k => k));
			Assert.StartsWith("S-1-5-21-", Groups["LIAM_Projects_Owner"].ID);
			Assert.Equal(Groups["LIAM_Projects_Owner"].ID, Groups["LIAM_Projects_Member"].ManagedBySID);
			// The owner group has no managedBy, so its ManagedBySID is null. The member group's
			// ManagedBySID points at the owner group's SID.
			Assert.Null(Groups["LIAM_Projects_Owner"].ManagedBySID);
			Assert.Equal(Dn("LIAM_Projects_Member"), Groups["LIAM_Projects_Member"].Path);
			Assert.Equal("Members of Projects", Groups["LIAM_Projects_Member"].Description);
			Assert.Equal(GroupScope.Global, Groups["LIAM_Projects_Owner"].Scope);
			Assert.Equal(GroupScope.Local, Groups["LIAM_Projects_DL"].Scope);
		}

		[Fact]
		public async Task GroupList_BareMemberOfFilter_ListsNestedGroup()
		{
			var AD = await LoggedOn();

			// Unlike the parenthesised filter above, this one has no surrounding parentheses, and
			// it still returns exactly the one group nested in the DL group.
			var Groups = await AD.RequestSecurityGroupsListAsync("memberOf=" + Dn("LIAM_Projects_DL"));

			Assert.Equal("LIAM_Projects_Member", Assert.Single(Groups.Values).DisplayName);
		}

		[Fact]
		public async Task Members_ByGroupSid_UsersWithUpnAndGroupsAsGroups()
		{
			var AD = await LoggedOn();
			var Groups = (await AD.RequestSecurityGroupsListAsync("(cn=LIAM_Projects_*)")).Values.ToDictionary(g => g.DisplayName);

			var User = Assert.IsType<cADUserResult>(Assert.Single((await AD.GetMembersAsync(Groups["LIAM_Projects_Owner"].ID)).Values));
			var Nested = Assert.Single((await AD.GetMembersAsync(Groups["LIAM_Projects_DL"].ID)).Values);

			Assert.Equal("alice@liam.test", User.UserPrincipalName);
			Assert.Equal("Alice Owner", User.DisplayName);
			Assert.Equal(Groups["LIAM_Projects_Member"].ID, Assert.IsType<cSecurityGroupResult>(Nested).ID);
			// An unknown SID gives null, not an empty collection, while GetManagedByMembersAsync
			// on a group without a manager gives an empty collection.
			Assert.Null(await AD.GetMembersAsync("S-1-5-21-1-2-3-999999"));
		}

		[Fact]
		public async Task ManagedByMembers_MembersOfManagingGroup_EmptyWithoutManager()
		{
			var AD = await LoggedOn();

			// Takes the DN of the managed group and returns the members of the group named in its
			// managedBy; here that is only alice, the owner group's member.
			var Owners = await AD.GetManagedByMembersAsync(Dn("LIAM_Projects_Member"));

			Assert.Equal("alice@liam.test", Assert.IsType<cADUserResult>(Assert.Single(Owners.Values)).UserPrincipalName);
			Assert.Empty(await AD.GetManagedByMembersAsync(Dn("LIAM_Projects_Owner")));
		}
	}
}
