/*
 * Tests that run the workflow activities through WorkflowInvoker, as the engine does, against the
 * data file next to the test assembly. xUnit makes a new instance for each test, so the
 * constructor reloads the data store, makes /tmp/liam-ntfs, and sets up the NTFS configuration
 * every time. That leaves its provider cached for the list and create activities. Run passes named
 * inputs together with an ExtensionExecutor extension. Initialize adds the password as SecureData,
 * and Logged captures the file log of one run. The AD, Teams and Exchange configurations end in
 * the licence refusal.
 */
using System;
using System.Activities;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Liam.Tests.Common;
using LiamAD;
using LORDALIX.LIAM;
using LORDALIX.LIAM.Activities;
using LORDALIX.Logging;
using Matrix42.Contracts.Platform.General;
using Matrix42.StandIn;
using Xunit;
using static LiamAD.cActiveDirectoryBase;

namespace Liam.Tests.Workflow
{
	/// <summary>
	/// The workflow activities run as the engine runs them (WorkflowInvoker), on the example's data
	/// file (examples/WorkflowHost/workflow-data.xml): its NTFS configuration on /tmp/liam-ntfs and
	/// the Samba test domain; the AD, MS Teams and Exchange ones end in the licence refusal.
	/// </summary>
	public class WorkflowActivityTests
	{
		/// <summary>
		/// Ids of configurations in the data file. The tests pass them as GUIDs.
		/// </summary>
		const string Ntfs = "10000000-0000-0000-0000-000000000001", Ad = "50000000-0000-0000-0000-000000000001",
			Teams = "40000000-0000-0000-0000-000000000001", Exchange = "60000000-0000-0000-0000-000000000001";

		public WorkflowActivityTests()
		{
			// Reloading for each test gives every test the file's state, whatever earlier tests
			// did.
			DataStore.Load(Path.Combine(Path.GetDirectoryName(typeof(WorkflowActivityTests).Assembly.Location), "workflow-data.xml"));
			Directory.CreateDirectory("/tmp/liam-ntfs");
			// The NTFS create side starts its file logger under %ProgramData%.
			if (Environment.GetEnvironmentVariable("ProgramData") == null)
				Environment.SetEnvironmentVariable("ProgramData", Path.GetTempPath());
			// If the NTFS logon fails here, every test in the class fails.
			Assert.True((bool)Initialize(Ntfs)["Success"]);
		}

		/// <summary>
		/// Each tuple name becomes an argument name; a repeated name makes ToDictionary throw.
		/// </summary>
		static IDictionary<string, object> Run(Activity Activity, params (string Name, object Value)[] Inputs) =>
			WorkflowInvoker.Invoke(Activity, Inputs.ToDictionary(i => i.Name, i => i.Value), new object[] { new ExtensionExecutor() });

		static IDictionary<string, object> Initialize(string Config, string Password = null) =>
			Run(new C4ITLIAMInitializeProviderActivity(), ("ConfigID", new Guid(Config)), ("Password", new SecureData { Value = Password ?? TestDomain.Password }));

		/// <summary>What the run logs (the activities report some refusals only there).</summary>
		static string Logged(Action Run)
		{
			// A fixed path, deleted first so the returned text holds only this run's lines.
			// File.Delete does nothing if the file does not exist.
			string Log = Path.Combine(Path.GetTempPath(), "liam-workflow-test.log");
			File.Delete(Log);
			cLogManagerFile.CreateInstance(Log);
			Run();
			return File.ReadAllText(Log);
		}

		[Fact]
		public void InitializeProvider_Ntfs_CachedUnderConfigAndObjectId()
		{
			// Two different GUIDs are looked up, and Assert.Same below shows that both lead to one
			// cached instance.
			var ByObject = new C4ITLIAMGetDataAreasFromProviderActivity().getDataProvider(new Guid(Ntfs));
			var ById = new C4ITLIAMGetDataAreasFromProviderActivity().getDataProvider(new Guid("10000000-0000-0000-0000-000000000000"));

			Assert.Same(ByObject, ById);
			var Provider = Assert.IsType<cLiamProviderNtfs>(ByObject.Provider);
			Assert.Equal("/tmp/liam-ntfs", Provider.RootPath);
			Assert.Equal("WF", Provider.CustomTags["PREFIX"]);
			// This configuration has only the three global conventions, so the provider holds no
			// domain-local ones.
			Assert.Equal(new[] { (eLiamAccessRoles.Owner, eLiamAccessRoleScopes.Global), (eLiamAccessRoles.Write, eLiamAccessRoleScopes.Global), (eLiamAccessRoles.Read, eLiamAccessRoleScopes.Global) },
				Provider.NamingConventions.Select(n => (n.AccessRole, n.Scope)));
		}

		[Theory]
		[InlineData(Ad, "WF_PROVIDER_LOGON_FAILED", "License not valid")]
		[InlineData(Teams, "WF_PROVIDER_LOGON_FAILED", "License not valid")]
		[InlineData(Exchange, "EXCH_LOGON_LICENSE_INVALID", "License not valid or Exchange module not licensed")]
		public void InitializeProvider_LicensedTypes_RefusedAndNotCached(string Config, string Code, string Message)
		{
			var Out = Initialize(Config);

			Assert.Equal((false, Code, Message), ((bool)Out["Success"], (string)Out["ErrorCode"], (string)Out["Message"]));
			// A refused initialization leaves no cached provider, so a lookup of that id gives
			// null.
			Assert.Null(new C4ITLIAMInitializeProviderActivity().getDataProvider(new Guid(Config)));
		}

		[Fact]
		public void InitializeProvider_WrongPasswordOrUnknownConfig_Reported()
		{
			var Wrong = Initialize(Ntfs, "wrong");
			var Unknown = Initialize("99999999-0000-0000-0000-000000000001");

			Assert.Equal((false, "WF_PROVIDER_LOGON_FAILED", @"Logon to 'localhost' as 'LIAM\Administrator' failed"), ((bool)Wrong["Success"], (string)Wrong["ErrorCode"], (string)Wrong["Message"]));
			// An unknown configuration id surfaces as the message of the LINQ "no elements"
			// exception under WF_ACTIVITY_EXCEPTION.
			Assert.Equal((false, "WF_ACTIVITY_EXCEPTION", "Sequence contains no elements"), ((bool)Unknown["Success"], (string)Unknown["ErrorCode"], (string)Unknown["Message"]));
		}

		[Fact]
		public void CreateProvider_AdUsageCodes_MapToAdRoles()
		{
			var Rows = new DataTable();
			foreach (string Column in "GCCDomain GCCTarget GCCMaxDepth GCCgroupLDAPFilter GCCgroupOUPath GCCPermissionGroupStrategy GCCtargetType Account Usage Description DescriptionTemplate Name NamingTemplate Wildcard".Split(' '))
				Rows.Columns.Add(Column);
			// Values go in column order, so the first row sets only GCCtargetType to "5" and Usage
			// to "100", and the second row sets only Usage to "110".
			Rows.Rows.Add(null, null, null, null, null, null, "5", null, "100");
			Rows.Rows.Add(null, null, null, null, null, null, null, null, "110");

			var Provider = new C4ITLIAMInitializeProviderActivity().createProvider(Rows.Rows[0], Rows.Rows[0], null, Rows.Rows.Cast<DataRow>());

			Assert.IsType<cLiamProviderAD>(Provider);
			// One convention per row, in row order, both domain-local.
			Assert.Equal(new[] { (eLiamAccessRoles.ADMember, eLiamAccessRoleScopes.DomainLocal), (eLiamAccessRoles.ADOwner, eLiamAccessRoleScopes.DomainLocal) },
				Provider.NamingConventions.Select(n => (n.AccessRole, n.Scope)));
		}

		[Theory]
		[InlineData(typeof(C4ITLIAMGetDataAreasFromProviderActivity), "DataAreas", "WF_GET_DATAAREAS_LICENSE_INVALID")]
		[InlineData(typeof(C4ITLIAMGetSecurityGroupsFromProviderActivity), "SecurityGroups", "WF_GET_SECURITYGROUPS_LICENSE_INVALID")]
		public void ListJobs_CachedProvider_RefusedByLicence(Type Activity, string List, string Code)
		{
			// The list output is empty, and prints as "[]", when the licence refuses it.
			var Out = Run((Activity)Activator.CreateInstance(Activity), ("ConfigID", new Guid(Ntfs)));

			Assert.Equal((false, Code, "License not valid"), ((bool)Out["Success"], (string)Out["ErrorCode"], (string)Out["ErrorMessage"]));
			Assert.Equal("[]", Out[List].ToString());
		}

		[Theory]
		[InlineData(typeof(C4ITLIAMGetOwnersFromDataAreaActivity), "DataAreaID", "OwnerUserIDs", "[]")]
		[InlineData(typeof(C4ITLIAMGrantPermissionActivity), "DataAreaID", "Success", "False")]
		[InlineData(typeof(C4ITLIAMRevokePermissionActivity), "DataAreaID", "Success", "False")]
		[InlineData(typeof(C4ITLIAMCloneTeamActivity), "ConfigID", "Success", "False")]
		public void DataAreaAndTeamJobs_RefusedByLicence(Type Activity, string Input, string Output, string Expected)
		{
			IDictionary<string, object> Out = null;
			// Out is set inside the lambda, so the outputs and the log of the same run can both be
			// checked.
			string Log = Logged(() => Out = Run((Activity)Activator.CreateInstance(Activity), (Input, new Guid(Ntfs))));

			// These activities report the refusal only in the log; their outputs just hold the
			// empty or false value.
			Assert.Contains("[Error] Error: License not valid", Log);
			Assert.Equal(Expected, Out[Output].ToString());
		}

		[Fact]
		public void CreateDataArea_CachedNtfs_CreatesGroupsAndFolderThenStopsAtAcl()
		{
			// The finally block removes the folder even when an assertion fails. The groups made
			// in the domain stay there, which is why the name is random.
			string Name = "Wf" + Guid.NewGuid().ToString("N").Substring(0, 6), Folder = "/tmp/liam-ntfs/" + Name;
			try
			{
				var Out = Run(new C4ITLIAMCreateDataAreaActivity(), ("ConfigID", new Guid(Ntfs)), ("NewFolderPath", Folder), ("ParentFolderPath", "/tmp/liam-ntfs"));

				// The result token is a System.Json JsonObject, so its fields are read by key and
				// cast.
				var Result = (System.Json.JsonObject)Out["ResultToken"];
				Assert.Equal(30200, (int)Result["resultErrorId"]);
				Assert.EndsWith("Operation is not supported on this platform.", (string)Result["resultMessage"]);
				Assert.True(Directory.Exists(Folder));
				// A separate directory connection, not the cached provider, is used to check what
				// the activity created.
				var AD = new cActiveDirectoryBase();
				Assert.True(AD.LogonAsync(TestDomain.LogonInfo()).GetAwaiter().GetResult());
				var Groups = AD.RequestSecurityGroupsListAsync("(cn=WF_" + Name + "_*)").GetAwaiter().GetResult().Values.Cast<cSecurityGroupResult>().Select(g => g.DisplayName);
				// This configuration's naming puts the scope and role tags after the upper-case
				// folder name, for example WF_WF1A2B3C_G_O.
				Assert.Equal(new[] { "_G_O", "_G_R", "_G_W" }.Select(s => "WF_" + Name.ToUpper() + s), Groups.OrderBy(g => g));
			}
			finally
			{
				if (Directory.Exists(Folder)) Directory.Delete(Folder);
			}
		}

		[Fact]
		public void CreateAdServiceGroup_LogonRefused_NothingCreated()
		{
			// The initialize result is ignored: the AD configuration is refused and not cached, so
			// the create activity has no provider.
			Initialize(Ad);

			var Out = Run(new C4ITLIAMCreateADServiceGroupActivity(), ("ConfigID", new Guid(Ad)), ("ServiceName", "Billing"));

			Assert.False((bool)Out["Success"]);
			Assert.Null(Out["CreatedGroups"]);
		}

		[Theory]
		[InlineData(typeof(C4ITLIAMCreateDistributionGroupActivity))]
		[InlineData(typeof(C4ITLIAMCreateSharedMailboxActivity))]
		public void CreateExchangeObject_LogonRefused_ProviderInvalid(Type Activity)
		{
			Initialize(Exchange);

			var Out = Run((Activity)Activator.CreateInstance(Activity), ("ConfigID", new Guid(Exchange)), ("Name", "Desk"), ("Alias", "desk"));

			// With the Exchange configuration refused and nothing cached, the activity finds no
			// Exchange provider and returns an empty object GUID.
			Assert.Equal((false, "WF_PROVIDER_INVALID", Guid.Empty), ((bool)Out["Success"], (string)Out["ErrorCode"], (Guid)Out["ObjectGuid"]));
			Assert.Equal($"Provider is not a cLiamProviderExchange for config '{Exchange}'.", Out["ErrorMessage"]);
		}
	}
}
