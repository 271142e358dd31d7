/*
 * Tests that run the NTFS provider against a folder tree in a fresh temp folder and the seeded
 * Samba domain. They cover data-area discovery, loading an area by UID, group search, and
 * data-area creation with its security groups. A static constructor builds the tree and points
 * ProgramData at it before any test runs. Data builds a provider configuration, and Provider
 * passes it through the factory. Creation tests stop where Mono refuses the access list, so they
 * check the folder on disk and the groups in the domain rather than permissions.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Liam.Tests.Common;
using LORDALIX.LIAM;
using LORDALIX.Logging;
using Xunit;
using static LiamAD.cActiveDirectoryBase;

namespace Liam.Tests.Ntfs
{
	/// <summary>
	/// The NTFS plug-in on a folder tree under the temp folder (the share, through the stubs/mpr
	/// stand-in) and the seeded Samba domain. NTFS access lists cannot be read or written under Mono.
	/// The tests read the log of the shared default logger, so no other class runs beside them.
	/// </summary>
	[Collection("Ntfs log")]
	public class NtfsProviderTests
	{
		/// <summary>
		/// The random eight-character suffix gives each run its own root, so folders or logs left
		/// by earlier runs cannot change the expected results.
		/// </summary>
		static readonly string Root = Path.Combine(Path.GetTempPath(), "liam-ntfs-" + Guid.NewGuid().ToString("N").Substring(0, 8));
		/// <summary>
		/// Creation tests use Work rather than Share, so new folders never show up in the exact
		/// list of data areas the discovery test expects under Share.
		/// </summary>
		static readonly string Share = Path.Combine(Root, "share"), Work = Path.Combine(Root, "work");
		static readonly string Log = Path.Combine(Root, "test.log");

		/// <summary>
		/// Runs once before the first test touches the class, so every test sees the same tree.
		/// </summary>
		static NtfsProviderTests()
		{
			// CreateDirectory also makes each missing parent. "share/A/A1/deep" puts deep at level
			// 3, one past MaxDepth 2, so discovery must leave it out and LoadDataArea must return
			// null for it.
			foreach (string Folder in new[] { "share/A/A1/deep", "share/B", "work/A" })
				Directory.CreateDirectory(Path.Combine(Root, Folder));
			// The create side starts its file logger under %ProgramData%.
			Environment.SetEnvironmentVariable("ProgramData", Root + "/");
		}

		/// <summary>
		/// Every convention shares these templates, and the provider fills the placeholders. For
		/// example, folder Work/A/"New 1a2b3c" gets the global owner group NT_G_A_NEW_1A2B3C_O, and
		/// a taken name gets "_1" from {{_LOOP}} before the role tag.
		/// </summary>
		static cLiamNamingConvention Convention(eLiamAccessRoles Role, eLiamAccessRoleScopes Scope) => new cLiamNamingConvention
		{
			AccessRole = Role,
			Scope = Scope,
			NamingTemplate = "{{PREFIX}}_{{SCOPETAG}}_{{RELATIVEPATH}}{{_LOOP}}_{{GROUPTYPEPOSTFIX}}",
			DescriptionTemplate = "{{GROUPTYPEPOSTFIX}} of {{NAME}}",
			Wildcard = "^NT_{{SCOPETAG}}_.*"
		};

		/// <summary>
		/// The optional parameters let each test vary one thing: the group strategy, a wrong
		/// password, or a root path that does not exist.
		/// </summary>
		static cLiamProviderData Data(eLiamGroupStrategies Strategy = eLiamGroupStrategies.Ntfs_AGDLP, string Secret = null, string RootPath = null)
		{
			var Data = new cLiamProviderData
			{
				ProviderType = eLiamProviderTypes.Ntfs,
				Domain = TestDomain.Domain,
				RootPath = RootPath ?? Share,
				MaxDepth = 2,
				GroupPath = TestDomain.GroupPath,
				GroupStrategy = Strategy,
				Credential = new cLiamCredential { Identification = TestDomain.Netbios + "\\Administrator", Secret = Secret ?? TestDomain.Password }
			};
			// Three roles times two scopes gives six conventions, and the Traverse one below makes
			// seven. Discovery fails with "no matching element" without the Traverse convention,
			// as DataAreas_MissingShareOrConvention shows.
			foreach (var Role in new[] { eLiamAccessRoles.Owner, eLiamAccessRoles.Write, eLiamAccessRoles.Read })
				foreach (var Scope in new[] { eLiamAccessRoleScopes.Global, eLiamAccessRoleScopes.DomainLocal })
					Data.NamingConventions.Add(Convention(Role, Scope));
			Data.NamingConventions.Add(Convention(eLiamAccessRoles.Traverse, eLiamAccessRoleScopes.DomainLocal));
			// These tags fill {{PREFIX}}, {{SCOPETAG}} and {{GROUPTYPEPOSTFIX}}. PREFIX "NT" must
			// match the "^NT_" wildcard and the filter in Groups. Removing it makes creation fail
			// with 30004.
			foreach (var Tag in new Dictionary<string, string> { ["PREFIX"] = "NT", ["Filesystem_GroupGlobalTag"] = "G", ["Filesystem_GroupDomainLocalTag"] = "DL",
				["Filesystem_GroupOwnerTag"] = "O", ["Filesystem_GroupWriteTag"] = "W", ["Filesystem_GroupReadTag"] = "R", ["Filesystem_GroupTraverseTag"] = "T" })
				Data.CustomTags[Tag.Key] = Tag.Value;
			return Data;
		}

		/// <summary>
		/// Assert.IsType checks that the factory chose the NTFS class for ProviderType Ntfs and
		/// returns it already typed.
		/// </summary>
		static cLiamProviderNtfs Provider(cLiamProviderData Data) => Assert.IsType<cLiamProviderNtfs>(cLiamProviderBase.CreateInstance(new cLiamConfiguration(), Data));

		[Theory]
		[InlineData(null, true)]
		[InlineData("wrong", false)]
		public async Task CreateInstance_ReturnsNtfsProvider_ThatLogsOnAgainstSamba(string Secret, bool Expected)
		{
			// A null Secret falls back to the domain password, so logon succeeds and leaves an
			// empty error message. "wrong" fails logon and sets a message.
			var Ntfs = Provider(Data(Secret: Secret));

			Assert.Equal(Expected, await Ntfs.LogonAsync());
			Assert.Equal(Expected, Ntfs.GetLastErrorMessage() == string.Empty);
		}

		[Fact]
		public async Task DataAreas_FoldersToMaxDepth_WithLevelsParentsAndDates_GroupsStayUnsetAtTheRefusedAcl()
		{
			// Makes a file logger on this test's log path, whose text is read at the end of the
			// test.
			cLogManagerFile.CreateInstance(Log);
			var Areas = (await Provider(Data()).getDataAreasAsync()).ToDictionary(a => a.TechnicalName);

			// Keys are full paths. Cutting the Share prefix turns the share itself into "", and
			// "deep" is missing because it lies below MaxDepth.
			Assert.Equal(new[] { "", "A", "A/A1", "B" }, Areas.Keys.Select(k => k.Substring(Share.Length).TrimStart('/')).OrderBy(k => k));
			var Top = Assert.IsType<cLiamNtfsShare>(Areas[Share]);
			var A = (cLiamNtfsFolder)Areas[Path.Combine(Share, "A")];
			var A1 = (cLiamNtfsFolder)Areas[Path.Combine(Share, "A", "A1")];
			// Levels count from the share at 0, so A1, two folders down, is at level 2.
			Assert.Equal((0, 1, 2), (Top.Level, A.Level, A1.Level));
			// The tuples pair each folder with its parent: A's parent is the share, and A1's
			// parent is A.
			Assert.Equal((Top.UID, A.UID), (A.ParentUID, A1.ParentUID));
			Assert.Equal(eLiamDataAreaTypes.NtfsFolder, A1.DataType);
			Assert.Equal("A1", A1.DisplayName);
			// CreatedDate is a string, parsed and turned to UTC. The folders were made by the
			// static constructor in this run, so they are less than an hour old.
			Assert.True(DateTime.UtcNow - DateTime.Parse(A1.CreatedDate).ToUniversalTime() < TimeSpan.FromHours(1));
			// The access list is where Mono refuses: the group identifiers keep the Null SID.
			Assert.All(new[] { A1.OwnerGroupIdentifier, A1.WriteGroupIdentifier, A1.ReadGroupIdentifier }, Id => Assert.Equal("S-1-0-0", Id));
			// The access-list exception is written to the log rather than thrown, which is why
			// discovery still returns areas.
			Assert.Contains("PlatformNotSupportedException", File.ReadAllText(Log));
		}

		[Fact]
		public async Task DataAreas_MissingShareOrConvention_IsNullWithTheError()
		{
			// The root path does not exist, so discovery fails before any folder is read and
			// returns null.
			var Ntfs = Provider(Data(RootPath: Path.Combine(Root, "missing")));

			Assert.Null(await Ntfs.getDataAreasAsync());
			Assert.Contains("Error connecting to remote share", Ntfs.GetLastErrorMessage());

			// Data builds a new object on each call, so removing the Traverse convention here
			// changes no other test's configuration.
			var NoTraverse = Data();
			NoTraverse.NamingConventions.RemoveAll(c => c.AccessRole == eLiamAccessRoles.Traverse);
			Ntfs = Provider(NoTraverse);
			Assert.Null(await Ntfs.getDataAreasAsync());
			Assert.Contains("no matching element", Ntfs.GetLastErrorMessage());
		}

		[Fact]
		public async Task LoadDataArea_ByUid()
		{
			var Ntfs = Provider(Data());
			string A1 = Path.Combine(Share, "A", "A1");

			// GetUniqueDataAreaID turns a path into the UID, so no discovery run is needed first.
			// The UID of "deep" loads nothing because that folder is past MaxDepth.
			Assert.Equal(A1, (await Ntfs.LoadDataArea(cLiamNtfsFolder.GetUniqueDataAreaID(A1))).TechnicalName);
			Assert.Null(await Ntfs.LoadDataArea(cLiamNtfsFolder.GetUniqueDataAreaID(Path.Combine(A1, "deep"))));
		}

		[Fact]
		public async Task SecurityGroups_MatchingFilterAndRegex()
		{
			var Data = NtfsProviderTests.Data();
			// The LDAP filter picks the seeded LIAM_Projects_ groups, and the regex then keeps
			// only names ending in _Owner or _DL.
			Data.GroupFilter = "(cn=LIAM_Projects_*)";
			Data.GroupRegEx = "_(Owner|DL)$";
			var Ntfs = Provider(Data);

			var Groups = (await Ntfs.getSecurityGroupsAsync(Ntfs.GroupFilter)).Cast<cLiamAdGroup>().OrderBy(g => g.TechnicalName).ToList();

			// Sorting by name puts the _DL group first, so Groups[1] below is the owner group.
			Assert.Equal(new[] { "LIAM_Projects_DL", "LIAM_Projects_Owner" }, Groups.Select(g => g.TechnicalName));
			Assert.Equal(new[] { "Local", "Global" }, Groups.Select(g => g.scope));
			Assert.Equal("CN=LIAM_Projects_Owner," + TestDomain.GroupPath, Groups[1].dn);
			Assert.StartsWith("S-1-5-21-", Groups[1].UID);
		}

		/// <summary>
		/// Logs on first, because the directory queries go through the provider's logged-on
		/// session. The filter matches groups of any scope under parent A for this id. ToDictionary
		/// throws if two groups share a display name.
		/// </summary>
		static async Task<Dictionary<string, cSecurityGroupResult>> Groups(cLiamProviderNtfs Ntfs, string Name)
		{
			Assert.True(await Ntfs.LogonAsync());
			return (await Ntfs.activeDirectoryBase.RequestSecurityGroupsListAsync("(cn=NT_*_A_" + Name + "*)")).Values.Cast<cSecurityGroupResult>().ToDictionary(g => g.DisplayName);
		}

		[Theory]
		[InlineData(eLiamGroupStrategies.Ntfs_AGDLP, "G_O G_R G_W DL_O DL_R DL_W")]
		[InlineData(eLiamGroupStrategies.Ntfs_AGP, "G_O G_R G_W")]
		public async Task CreateDataArea_GroupsInSambaAndFolder_ThenTheAclStepEndsInMonosRefusal(eLiamGroupStrategies Strategy, string Expected)
		{
			var Ntfs = Provider(Data(Strategy, RootPath: Work));
			// Group names carry the folder name in upper case with spaces as underscores, so "New
			// 1a2b3c" gives the id NEW_1A2B3C.
			string Name = "New " + Guid.NewGuid().ToString("N").Substring(0, 6), Id = Name.Replace(' ', '_').ToUpper();
			string Folder = Path.Combine(Work, "A", Name);

			var Result = await Ntfs.CreateDataAreaAsync(Folder, Path.Combine(Work, "A"));

			// 30200 means the groups and the folder were made and the access-list step failed with
			// Mono's unsupported-platform message.
			Assert.Equal(30200, Result.resultErrorId);
			Assert.StartsWith("Fehler beim Erstellen der Verzeichnisse \nOperation is not supported on this platform", Result.resultMessage);
			Assert.True(Directory.Exists(Folder));
			var Created = await Groups(Ntfs, Id);
			// Each expected token such as "G_O" becomes "NT_G_A_NEW_1A2B3C_O": the Replace puts
			// the parent folder and the id between the scope tag and the role tag.
			Assert.Equal(Expected.Split(' ').Select(g => "NT_" + g.Replace("_", "_A_" + Id + "_")).OrderBy(g => g), Created.Keys.OrderBy(g => g));
			var Owner = Created["NT_G_A_" + Id + "_O"];
			Assert.Equal(("O OF " + Id, GroupScope.Global), (Owner.Description, Owner.Scope));
			// The logged-on Administrator is the only member of the new global owner group.
			Assert.Equal("Administrator", Assert.Single((await Ntfs.activeDirectoryBase.GetMembersAsync(Owner.ID)).Values).DisplayName);
			// Under AGDLP, the global group is nested as the only member of the domain-local group
			// of the same role; AGP makes no domain-local groups.
			if (Strategy == eLiamGroupStrategies.Ntfs_AGDLP)
				Assert.Equal(Owner.ID, Assert.Single(await Ntfs.activeDirectoryBase.GetMembersAsync(Created["NT_DL_A_" + Id + "_O"].ID)).Key);
		}

		[Fact]
		public async Task CreateDataArea_TakenNames_GetTheNextLoopNumber()
		{
			var Ntfs = Provider(Data(eLiamGroupStrategies.Ntfs_AGP, RootPath: Work));
			string Name = "Again" + Guid.NewGuid().ToString("N").Substring(0, 6), Folder = Path.Combine(Work, "A", Name);
			await Ntfs.CreateDataAreaAsync(Folder, Path.Combine(Work, "A"));
			// Only the folder is deleted. Its groups stay in the domain, so the second create
			// finds the names taken and must use loop number 1.
			Directory.Delete(Folder);

			Assert.Equal(30200, (await Ntfs.CreateDataAreaAsync(Folder, Path.Combine(Work, "A"))).resultErrorId);
			Assert.Contains("NT_G_A_" + Name.ToUpper() + "_1_W", (await Groups(Ntfs, Name.ToUpper())).Keys);
		}

		[Fact]
		public void CreateADGroup_NameTakenInAnotherOu_TakesThatGroupsSid()
		{
			// NetworkCredential is used only to turn the plain test password into a SecureString.
			var Groups = new ZalmeNo.SecurityGroups { domainName = TestDomain.Domain, username = TestDomain.User, password = new System.Net.NetworkCredential("", TestDomain.Password).SecurePassword };
			var First = new ZalmeNo.IAM_SecurityGroup { Name = "NT_TAKEN_" + Guid.NewGuid().ToString("N").Substring(0, 6), Scope = GroupScope.Global };
			Assert.NotNull(Groups.CreateADGroup(TestDomain.GroupPath, First, null));
			var Again = new ZalmeNo.IAM_SecurityGroup { Name = First.Name, Scope = GroupScope.Global };

			// The second create, in another OU with the same name, returns null but still fills
			// Again.UID with the SID of the group made first.
			Assert.Null(Groups.CreateADGroup("CN=Users," + TestDomain.BaseDN, Again, null));
			Assert.Equal(First.UID, Again.UID);
		}

		[Fact]
		public void RelevantADGroups_LogTheUserButNoPartOfThePassword()
		{
			// This class is configured here by hand, with group wildcards and tags matched to the
			// seeded LIAM_Projects_ groups.
			var Groups = new PELRATOR.DataArea_FileSystem { domainName = TestDomain.Domain, username = TestDomain.User, Password = new System.Net.NetworkCredential("", TestDomain.Password).SecurePassword,
				ConfigID = "1", StartDir = Share, groupLDAPPath = TestDomain.GroupPath, groupLDAPFilter = "cn=LIAM_Projects_*",
				groupGOwnerWildcard = "_Owner$", groupGWriteWildcard = "_Member$", groupGReadWildcard = "_DL$", groupOwnerTag = "Owner", groupWriteTag = "Member", groupReadTag = "DL", groupTraverseTag = "T" };
			// The cast needs the default logger to be a file logger. Debug level makes the user
			// line be written at all.
			var Logger = (cLogManagerFile)cLogManager.DefaultLogger;
			Logger.MinLevel = LogLevels.Debug;

			Assert.Equal(0, Groups.GetRelevantADGroupsWrapper().resultErrorId);
			Assert.Contains("LIAM_Projects_Owner", Groups.SecGroupXML);
			string Text = File.ReadAllText(Logger.FileName);
			Assert.Contains("User: " + TestDomain.User, Text);
			// The password check uses the whole word, so no log line may even name the password
			// field.
			Assert.DoesNotContain("Password", Text);
		}

		[Fact]
		public async Task CreateDataArea_Refused()
		{
			var NoPrefix = Data();
			NoPrefix.CustomTags.Remove("PREFIX");
			string Existing = Path.Combine(Share, "B");

			// Each call uses a fresh provider, so an error from one case cannot carry into the
			// next. 30004 comes from the missing PREFIX tag, 30201 from a target folder that
			// already exists, and 30000 from a share that does not exist.
			Assert.Equal(30004, (await Provider(NoPrefix).CreateDataAreaAsync(Path.Combine(Share, "X"), Share)).resultErrorId);
			Assert.Equal(30201, (await Provider(Data()).CreateDataAreaAsync(Existing, Share)).resultErrorId);
			var NoShare = await Provider(Data(RootPath: Path.Combine(Root, "missing"))).CreateDataAreaAsync(Path.Combine(Root, "missing", "X"), Path.Combine(Root, "missing"));
			Assert.Equal(30000, NoShare.resultErrorId);
			// A missing parent folder is found after the groups are made; no folder is created.
			string NoParent = Path.Combine(Work, "missing", "X");
			Assert.Equal(30202, (await Provider(Data(RootPath: Work)).CreateDataAreaAsync(NoParent, Path.GetDirectoryName(NoParent))).resultErrorId);
			Assert.False(Directory.Exists(NoParent));
		}
	}

	/// <summary>
	/// DisableParallelization keeps this collection from running while any other collection runs,
	/// which protects the shared log file.
	/// </summary>
	[CollectionDefinition("Ntfs log", DisableParallelization = true)]
	public class NtfsLogCollection { }
}
