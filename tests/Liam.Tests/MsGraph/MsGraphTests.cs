/*
 * Runs the Graph client classes against seeded tenant data. Logon binds a cMsGraphBase and wraps
 * it in a cMsGraphSharepoint, through which each test reads teams, groups, channels, folders and
 * permissions or changes memberships and permissions. Failed calls return null or false and leave
 * the HTTP status in Base.LastHttpErrorCode, which several tests check after a refusal. Folder
 * reads an item on the Projects team's drive by id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Liam.Tests.Common;
using LORDALIX.MsGraph;
using Xunit;
using Role = LORDALIX.MsGraph.cMsGraphResultPermission.ePermissionRole;

namespace Liam.Tests.MsGraph
{
	/// <summary>
	/// The Graph client (007) against the stand-in's seed: teams Projects and Finance, users alice,
	/// bob, carol and dave @liam.test.
	/// </summary>
	[Collection("MsGraph")]
	public class MsGraphTests
	{
		/// <summary>
		/// Group ids of the seeded Projects and Finance teams, which the tests use as team and
		/// group ids.
		/// </summary>
		const string Projects = "11111111-aaaa-4aaa-8aaa-000000000001";
		const string Finance = "22222222-aaaa-4aaa-8aaa-000000000002";

		static async Task<cMsGraphSharepoint> Logon()
		{
			var Graph = new cMsGraphBase();
			Assert.True(await Graph.LogonAsync(MsGraphStandIn.LogonInfo()));
			// The wrapper shares the logged-on base session, which the tests reach again through
			// SP.Base.
			return new cMsGraphSharepoint(Graph);
		}

		/// <summary>
		/// Reaches only items on the "b!projects" drive; an item on another drive needs
		/// RequestFileObjectInfo with that drive id, as the sharing-link test does.
		/// </summary>
		static async Task<cMsGraphResultFileObject> Folder(cMsGraphSharepoint SP, string Id) => await SP.RequestFileObjectInfo("b!projects", Id);

		[Fact]
		public async Task Logon_ReadsAppRegistration_WrongSecretRefused()
		{
			var SP = await Logon();
			Assert.True(SP.IsOnline);
			Assert.Equal("LIAM Teams Connector", SP.Base.Me.DisplayName);
			Assert.Equal("liam.test", SP.Base.Me.PublisherDomain);

			var Wrong = new cMsGraphBase();
			// A wrong secret returns false with status Unauthorized, leaves Me null and IsOnline
			// false, and later requests through that session return null.
			Assert.False(await Wrong.LogonAsync(MsGraphStandIn.LogonInfo("wrong")));
			Assert.False(Wrong.IsOnline);
			Assert.Equal(HttpStatusCode.Unauthorized, Wrong.LastHttpErrorCode);
			Assert.Null(Wrong.Me);
			Assert.Null(await new cMsGraphSharepoint(Wrong).RequestTeamsListAsync());
		}

		[Fact]
		public async Task RequestsDuringTokenRenewal_WaitForTheNewToken()
		{
			var SP = await Logon();
			// the token's renewal time has come: the first request renews it, the second one arrives meanwhile
			typeof(cMsGraphBase).GetProperty("TokenExpiresAt").SetValue(SP.Base, DateTime.UtcNow);
			var Groups = await Task.WhenAll(SP.RequestGroupInfoAsync(Projects), SP.RequestGroupInfoAsync(Finance));
			Assert.Equal(new[] { "Projects", "Finance" }, Groups.Select(g => g?.DisplayName));
			Assert.True(SP.IsOnline);
		}

		[Fact]
		public async Task TeamsList_HoldsOnlyTeams_UnknownGroupIsNotFound()
		{
			var SP = await Logon();
			var Teams = await SP.RequestTeamsListAsync();
			Assert.Equal(Projects, Teams["Projects"]);
			Assert.Equal(Finance, Teams["Finance"]);
			// All Staff is not in the teams list, which holds only groups that are teams. The list
			// is keyed by display name with group ids as values.
			Assert.False(Teams.ContainsKey("All Staff"));

			// An unknown id returns null and records NotFound.
			Assert.Null(await SP.RequestGroupInfoAsync("no-such-group"));
			Assert.Equal(HttpStatusCode.NotFound, SP.Base.LastHttpErrorCode);
		}

		[Fact]
		public async Task Team_MembersOwnersAndTransitiveMembers()
		{
			var SP = await Logon();
			var Team = await SP.RequestGroupInfoAsync(Projects);
			Assert.Equal("Private", Team.Visibility);
			Assert.Equal(new[] { "alice@liam.test", "bob@liam.test" }, (await Team.GetMembersAsync(SP)).Keys);
			var Owner = (await Team.GetOwnersAsync(SP)).Values.Single();
			Assert.Equal("Archer", Owner.SurName);
			// The member query narrowed to the owner's id finds one match, while the owner query
			// narrowed to a non-owner's id finds none.
			Assert.Single(await SP.RequestGroupMembersAsync(Projects, Owner.ID));
			Assert.Empty(await SP.RequestGroupOwnersAsync(Projects, "b2b2b2b2-0000-4000-8000-000000000002"));
			// nested group: its member carol comes through, the group itself (no UPN) is left out
			Assert.Equal(new[] { "carol@liam.test", "dave@liam.test" }, (await SP.RequestGroupTransitiveMembers("33333333-aaaa-4aaa-8aaa-000000000003")).Keys);
		}

		[Fact]
		public async Task AddAndRemoveMemberAndOwner()
		{
			var SP = await Logon();
			var Team = await SP.RequestGroupInfoAsync(Finance);
			var Dave = await SP.RequestUserInfoAsync("dave@liam.test");

			Assert.True(await SP.AddGroupMembership(Team, false, Dave));
			Assert.Contains("dave@liam.test", (await Team.GetMembersAsync(SP)).Keys);
			// Adding an existing member fails with BadRequest, and removing a non-member returns
			// false.
			Assert.False(await SP.AddGroupMembership(Team, false, Dave));
			Assert.Equal(HttpStatusCode.BadRequest, SP.Base.LastHttpErrorCode);

			Assert.True(await SP.DeleteGroupMembership(Team, false, Dave));
			Assert.DoesNotContain("dave@liam.test", (await Team.GetMembersAsync(SP)).Keys);
			Assert.False(await SP.DeleteGroupMembership(Team, false, Dave));

			// With the flag set to true, both calls act on the owners list instead of the members
			// list.
			Assert.True(await SP.AddGroupMembership(Team, true, Dave));
			Assert.Contains("dave@liam.test", (await Team.GetOwnersAsync(SP)).Keys);
			Assert.True(await SP.DeleteGroupMembership(Team, true, Dave));
			Assert.DoesNotContain("dave@liam.test", (await Team.GetOwnersAsync(SP)).Keys);
		}

		[Fact]
		public async Task Channels_AndTheirFilesFolders()
		{
			var SP = await Logon();
			var Team = await SP.RequestGroupInfoAsync(Projects);
			Assert.True(await Team.ResolveChannels(SP));
			Assert.Equal(new[] { "Board", "Design", "General" }, Team.Channels.Keys);
			// OnlyPrivate replaces Channels with just the private channels, here only Board.
			Assert.True(await Team.ResolveChannels(SP, OnlyPrivate: true));
			Assert.Equal("Board", Team.Channels.Values.Single().DisplayName);

			// a standard channel's folder lies on the team's drive, a private one on its own drive
			var Design = await SP.RequestChannelInfo(Projects, "19:design-projects@thread.tacv2");
			Assert.True(await Design.ResolveRootFolder(SP));
			Assert.Equal(("b!projects", "p-design"), (Design.RootFolder.DriveID, Design.RootFolder.ID));
			var Board = Team.Channels["Board"];
			Assert.True(await Board.ResolveRootFolder(SP));
			Assert.Equal(("b!projects-board", "Board"), (Board.RootFolder.DriveID, Board.RootFolder.DisplayName));
		}

		[Fact]
		public async Task Folder_SubfoldersFilesAndPermissions()
		{
			var SP = await Logon();
			var Design = await Folder(SP, "p-design");
			Assert.True(await Design.ResolveFolders(SP));
			// Folders is keyed by item id. Files holds the single file, and
			// RequestFileObjectByName finds it by name.
			Assert.Equal(new[] { "p-specs", "p-drafts" }, Design.Folders.Keys);
			Assert.True(await Design.ResolveFiles(SP));
			Assert.Equal("plan.docx", Design.Files.Values.Single().DisplayName);
			Assert.NotNull((await SP.RequestFileObjectByName(Design, "plan.docx"))?.ID);

			var Specs = Design.Folders["p-specs"];
			Assert.True(await Specs.ResolvePermissions(SP));
			// Permissions come back in a fixed order: a direct read grant to carol, an inherited
			// edit link shared with bob and dave, then an owner entry.
			var Direct = Assert.IsType<cMsGraphResultPermission.PermissionDirect>(Specs.Permissions[0]);
			Assert.False(Direct.isInherited);
			Assert.Equal(Role.read, Direct.Roles.Single());
			Assert.Equal("carol@liam.test", Direct.Identities.Single().EMail);
			var Link = Assert.IsType<cMsGraphResultPermission.PermissionLink>(Specs.Permissions[1]);
			Assert.True(Link.isInherited);
			Assert.Equal("edit", Link.Type);
			Assert.Equal(new[] { "Bob Baker", "Dave Dunn" }, Link.Identities.Select(i => i.DisplayName));
			Assert.Equal(Role.owner, Specs.Permissions[2].Roles.Single());
		}

		[Fact]
		public async Task InviteUserToFolder_ThenRemoveThatPermission()
		{
			var SP = await Logon();
			var Drafts = await Folder(SP, "p-drafts");
			// Inviting by e-mail returns the created permissions, and inviting an unknown address
			// returns null.
			var Added = await Drafts.AddPermission(SP, new[] { Role.write }, cMsGraphResultPermission.eDriveReceipientType.email, "carol@liam.test");
			var Ident = Added.Single().Identities.Single();
			Assert.Equal(("Carol Cole", cMsGraphResultPermission.cMsGraphPermissionIdentity.eIdentityType.user), (Ident.DisplayName, Ident.IdentityType));
			Assert.Null(await Drafts.AddPermission(SP, new[] { Role.read }, cMsGraphResultPermission.eDriveReceipientType.email, "nobody@liam.test"));

			// Removal needs the granted role and a logged-on session. The wrong role or a session
			// that never logged on returns false and leaves the grant in place for the removal
			// below.
			Assert.False(await Drafts.RemovePermission(SP, Role.read, Ident.ID));
			Assert.False(await Drafts.RemovePermission(new cMsGraphSharepoint(new cMsGraphBase()), Role.write, Ident.ID));
			Assert.True(await Drafts.RemovePermission(SP, Role.write, Ident.ID));
			await Drafts.ResolvePermissions(SP);
			Assert.DoesNotContain(Drafts.Permissions, p => p.ID == Added[0].ID);
		}

		[Fact]
		public async Task RemovePermission_FromSharingLink_RevokesOnlyThatGrantee()
		{
			var SP = await Logon();
			var General = await SP.RequestFileObjectInfo("b!finance", "f-general");
			// On a sharing link the grantee is named by e-mail. Removing dave leaves the link in
			// place with carol as its only identity.
			Assert.True(await General.RemovePermission(SP, Role.write, "dave@liam.test"));
			await General.ResolvePermissions(SP);
			var Link = General.Permissions.OfType<cMsGraphResultPermission.PermissionLink>().Single();
			Assert.Equal("Carol Cole", Link.Identities.Single().DisplayName);
		}

		[Fact]
		public async Task CloneTeam_ReadsOperationResult_NewTeamHasClonedParts()
		{
			var SP = await Logon();
			var Request = new cMsGraphSharepoint.CloneTeamRequest { DisplayName = "Projects Copy", MailNickname = "projectscopy", Description = "Copy" };
			Request.SetClonableParts(cMsGraphSharepoint.CloneTeamRequest.ClonableTeamParts.Channels | cMsGraphSharepoint.CloneTeamRequest.ClonableTeamParts.Members);

			// Status and targetResourceId are read from the finished operation result and cast to
			// string. targetResourceId is the new group's id.
			var Result = await SP.CloneTeam(Projects, Request);
			Assert.Equal("succeeded", (string)Result.Result.status);
			var Copy = await SP.RequestGroupInfoAsync((string)Result.Result.targetResourceId);
			Assert.Equal(("Projects Copy", "projectscopy@liam.test"), (Copy.DisplayName, Copy.MailAddress));
			Assert.Equal(new[] { "alice@liam.test", "bob@liam.test" }, (await Copy.GetMembersAsync(SP)).Keys);
			Assert.True(await Copy.ResolveChannels(SP));
			Assert.True(await Copy.Channels["Design"].ResolveRootFolder(SP));
			Assert.Equal("Design", Copy.Channels["Design"].RootFolder.DisplayName);

			// Cloning an unknown team returns null.
			Assert.Null(await SP.CloneTeam("no-such-team", Request));
		}
	}
}
