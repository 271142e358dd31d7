/*
 * Tests the MS Teams plug-in in two parts. CreateInstance loads the type from the LiamMsTeams
 * library, but its logon and licensed calls are refused without a valid licence.
 * LoggedOnBehindLicence logs the provider's Graph session on directly, so the team, channel and
 * folder classes, team cloning and the role mapping can run. Setup supplies the tenant and client
 * credentials and optionally a different secret.
 */
using System.Threading.Tasks;
using Liam.Tests.Common;
using LORDALIX.LIAM;
using LORDALIX.MsGraph;
using Xunit;
using Role = LORDALIX.MsGraph.cMsGraphResultPermission.ePermissionRole;

namespace Liam.Tests.MsTeams
{
	/// <summary>
	/// The MS Teams plug-in (008) on the Graph stand-in: the entry points refuse without a licence;
	/// behind the licence its own classes run on a Graph session logged on directly.
	/// </summary>
	[Collection("MsGraph")]
	public class MsTeamsProviderTests
	{
		const string Projects = "11111111-aaaa-4aaa-8aaa-000000000001";
		/// <summary>
		/// Channel id inside Projects. Channel and folder UIDs put their own ids first and their
		/// containers' ids after, joined by " | ".
		/// </summary>
		const string General = "19:general-projects@thread.tacv2";

		static cLiamProviderData Setup(string Secret = MsGraphStandIn.Secret) => new cLiamProviderData
		{
			ProviderType = eLiamProviderTypes.MsTeams,
			Domain = MsGraphStandIn.Tenant,
			Credential = new cLiamCredential { Identification = MsGraphStandIn.ClientId, Secret = Secret }
		};

		/// <summary>
		/// Skips the provider's LogonAsync, which refuses without a licence, and logs the
		/// MsSharepoint base session on instead.
		/// </summary>
		static async Task<cLiamProviderMsTeams> LoggedOnBehindLicence()
		{
			var Provider = new cLiamProviderMsTeams(new cLiamConfiguration(), Setup());
			Assert.True(await Provider.MsSharepoint.Base.LogonAsync(MsGraphStandIn.LogonInfo()));
			return Provider;
		}

		[Fact]
		public async Task CreateInstance_LoadsPlugin_LogonAndLicensedCallsAreRefused()
		{
			TestLicense.EnsureCreated();
			cLiamProviderBase Provider = cLiamProviderBase.CreateInstance(new cLiamConfiguration(), Setup());

			Assert.IsType<cLiamProviderMsTeams>(Provider);
			Assert.Equal("LiamMsTeams", Provider.GetType().Assembly.GetName().Name);
			Assert.False(await Provider.LogonAsync());
			Assert.Equal("License not valid", Provider.GetLastErrorMessage());
			Assert.Null(await Provider.LoadDataArea(Projects));
		}

		[Fact]
		public async Task LoadByUid_TeamChannelAndFolderForms()
		{
			var Provider = await LoggedOnBehindLicence();

			var Team = await cLiamMsTeamsTeam.Load(Provider, Projects);
			Assert.Equal("Projects", Team.DisplayName);
			Assert.Equal(Projects, Team.UID);

			var Channel = await cLiamMsTeamsChannel.Load(Provider, General + " | " + Projects);
			Assert.Equal("General", Channel.DisplayName);
			Assert.Equal(General + " | " + Projects, Channel.UID);

			string FolderUid = "p-design | b!projects | " + General + " | " + Projects;
			// A folder UID is item id, drive id, channel id and team id: four parts, where a
			// channel UID has two.
			var Folder = await cLiamMsTeamsFolder.Load(Provider, FolderUid);
			Assert.Equal("Design", Folder.DisplayName);
			Assert.Equal(FolderUid, Folder.UID);

			// The number of '|' parts decides the form: a channel UID is no team, three parts nothing.
			Assert.Null(await cLiamMsTeamsTeam.Load(Provider, General + " | " + Projects));
			Assert.Null(await cLiamMsTeamsFolder.Load(Provider, "p-design | b!projects | " + Projects));
			// An unknown team id also gives null instead of throwing.
			Assert.Null(await cLiamMsTeamsTeam.Load(Provider, "no-such-team"));
		}

		[Fact]
		public async Task CloneTeam_CreatesTeamAndReturnsOperationResult()
		{
			var Provider = await LoggedOnBehindLicence();
			var Before = await Provider.MsSharepoint.RequestTeamsListAsync();

			// The arguments after the description are passed as 0, 63 and two nulls; the test
			// checks only that a non-null result comes back and that one team named "Projects
			// (Copy)!" is added.
			cMsGraphResultBase Result = await Provider.cloneTeam(Projects, "Projects (Copy)!", "cloned", 0, 63, null, null);

			Assert.NotNull(Result);
			var After = await Provider.MsSharepoint.RequestTeamsListAsync();
			Assert.Equal(Before.Count + 1, After.Count);
			Assert.True(After.ContainsKey("Projects (Copy)!"));
		}

		[Theory]
		[InlineData(eLiamAccessRoles.Read, Role.read)]
		[InlineData(eLiamAccessRoles.Owner, Role.owner)]
		[InlineData(eLiamAccessRoles.Write, Role.write)]
		public void RoleMapping_RoundTripsBasicRoles(eLiamAccessRoles Liam, Role Graph)
		{
			// Checking both directions makes each of the three basic roles map to its Graph role
			// and back unchanged.
			Assert.Equal(Graph, cLiamProviderMsTeams.getMsGraphRole(Liam));
			Assert.Equal(Liam, cLiamProviderMsTeams.getLiamRole(Graph));
		}
	}
}
