using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Liam.Tests.Common;
using LiamTestTeams;
using LORDALIX.Configuration;
using LORDALIX.LIAM;
using Microsoft.Win32;
using Xunit;

namespace Liam.Tests.TestTeams
{
	/// <summary>
	/// The Windows Forms test program on the Graph stand-in: its window under the test display, and
	/// its tree nodes.
	/// </summary>
	[Collection("MsGraph")]
	public class LiamTestTeamsTests
	{
		static T Field<T>(object Owner, string Name) => (T)Owner.GetType().GetField(Name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Owner);

		/// <summary>Runs the steps once the main window is shown, on its own UI thread.</summary>
		static void RunOnMainWindow(Func<frmMain, Task> Steps)
		{
			Exception Failure = null;
			var UiThread = new Thread(() =>
			{
				var Form = new frmMain();
				Form.Shown += async (s, e) =>
				{
					try { await Steps(Form); }
					catch (Exception E) { Failure = E; }
					finally { Form.Close(); }
				};
				Application.Run(Form);
			});
			UiThread.SetApartmentState(ApartmentState.STA);
			UiThread.Start();
			Assert.True(UiThread.Join(TimeSpan.FromSeconds(90)), "the window did not close");
			if (Failure != null) throw new Exception("Step failed", Failure);
		}

		static async Task Logon(frmMain Form, string Secret)
		{
			Field<TextBox>(Form, "textBoxTenant").Text = MsGraphStandIn.Tenant;
			Field<TextBox>(Form, "textBoxClientAppID").Text = MsGraphStandIn.ClientId;
			Field<TextBox>(Form, "textBoxClientSecret").Text = Secret;
			Button Logon = Field<Button>(Form, "buttonLogon");
			Logon.PerformClick();
			for (int i = 0; i < 300 && !Logon.Enabled; i++) await Task.Delay(100);
		}

		static string ErrorBox(ctrlTabLiam Tab) => Field<TextBox>(Tab, "textBoxErrorMessage").Text;

		[Fact]
		public void MainWindow_LogonFillsTreeOrShowsError_SavesSettings_ExportsJson_ReloadsANode()
		{
			string Export = Path.Combine(Path.GetTempPath(), "LiamTestTeams", "Finance.json");
			File.Delete(Export);
			RunOnMainWindow(async Form =>
			{
				await Logon(Form, "wrong");
				Assert.Contains("liam.test", ErrorBox(Form.ctrlTabMsTeams));
				Assert.Equal("License not valid", ErrorBox(Form.ctrlTabLiamProvider));

				await Logon(Form, MsGraphStandIn.Secret);
				Assert.Equal("", ErrorBox(Form.ctrlTabMsTeams));
				Assert.Equal("LIAM Teams Connector", Field<Label>(Form.ctrlTabMsTeams, "labelTitel").Text);
				TreeView Tree = Field<TreeView>(Form.ctrlTabMsTeams, "treeViewTeams");
				Assert.Equal(new[] { "Finance", "Projects" }, Tree.Nodes.Cast<TreeNode>().Select(n => n.Text).OrderBy(t => t));
				Assert.Equal("License not valid", ErrorBox(Form.ctrlTabLiamProvider));

				// "Get json string" writes the node's JSON; the editor it then starts is Windows-only.
				// Selecting an unresolved node loads it, with the tree disabled meanwhile.
				Tree.SelectedNode = Tree.Nodes.Cast<TreeNode>().Single(n => n.Text == "Finance");
				for (int i = 0; i < 300 && !Tree.Enabled; i++) await Task.Delay(100);
				Assert.Contains("Display name: Finance", Field<TextBox>(Form.ctrlTabMsTeams, "textBoxDetails").Text);
				Field<ToolStripMenuItem>(Form.ctrlTabMsTeams, "toolStripMenuItemGetJson").PerformClick();

				// A reload of a node that is not the selected one (as the remove-permission handler
				// reloads the parent) puts the children under that node. One window a test process:
				// Mono's Windows Forms serves awaits on the first UI thread only.
				TreeNode Finance = Tree.SelectedNode, Projects = Tree.Nodes.Cast<TreeNode>().Single(n => n.Text == "Projects");
				string[] FinanceChildren = Finance.Nodes.Cast<TreeNode>().Select(n => n.Text).ToArray();
				var UpdateNode = typeof(ctrlTabLiam).GetMethod("UpdateNode", BindingFlags.NonPublic | BindingFlags.Instance);
				await (Task)UpdateNode.Invoke(Form.ctrlTabMsTeams, new object[] { Projects, true });
				Assert.Same(Finance, Tree.SelectedNode);
				Assert.Equal(new[] { "Board", "Design", "General" }, Projects.Nodes.Cast<TreeNode>().Select(n => n.Text).OrderBy(t => t));
				Assert.Equal(FinanceChildren, Finance.Nodes.Cast<TreeNode>().Select(n => n.Text));
			});

			Assert.Contains("\"displayName\": \"Finance\"", File.ReadAllText(Export));
			var Saved = new cLiamTestTeamsConfig();
			Saved.Load();
			Assert.Equal(MsGraphStandIn.Tenant, Saved.Tenant);
			Assert.Equal(MsGraphStandIn.ClientId, Saved.ClientAppID);
			Assert.Equal(MsGraphStandIn.Secret, Saved.ClientSecret);
		}

		[Fact]
		public async Task MsTeamsNodes_BrowseToPermissions_AddAndRemoveOne_RefreshAGoneTeam()
		{
			var Root = new TreeNodeMsTeamsRoot(new cLiamProviderData
			{
				ProviderType = eLiamProviderTypes.MsTeams,
				Domain = MsGraphStandIn.Tenant,
				Credential = new cLiamCredential { Identification = MsGraphStandIn.ClientId, Secret = MsGraphStandIn.Secret }
			});
			Assert.True(await Root.LogonAsync());

			var Projects = (await Root.ResolveAsync()).Single(n => n.ToString() == "Projects");
			var Design = (await Projects.ResolveAsync()).Single(n => n.ToString() == "Design");
			Assert.Contains("Display name: Projects", Projects.GetInfoText());
			var Specs = (await Design.ResolveAsync()).OfType<TreeNodeMsTeamsFolder>().Single(n => n.ToString() == "Specs");
			var Permissions = (await Specs.ResolveAsync()).OfType<TreeNodeMsTeamsPermissionList>().Single();
			Assert.True(Permissions.SupportPermissionAdd());
			Assert.Contains((await Permissions.ResolveAsync()), n => n.ToString().Contains("Carol Cole"));

			const string DaveReads = "Direct:  Dave Dunn = read";
			Assert.True(await Permissions.AddPermission(Permissions.ValidPermissionRoles()[0], "dave@liam.test"));
			var Dave = (await Permissions.ResolveAsync(true)).Single(n => n.ToString() == DaveReads);

			Assert.True(await Dave.RemovePermissionDirect());
			Assert.DoesNotContain((await Permissions.ResolveAsync(true)), n => n.ToString() == DaveReads);

			// An empty address is passed on as it is; the refusal comes from Graph.
			Assert.False(await Permissions.AddPermission(eLiamAccessRoles.Read, ""));
			Assert.NotEqual("", Permissions.getLastError());

			// A refresh of a team that is gone from the tenant fails; its JSON view is then empty.
			((TreeNodeMsTeamsGroup)Projects).ID = "11111111-aaaa-4aaa-8aaa-0000000000ff";
			Assert.Null(await Projects.ResolveAsync(true));
			Assert.Equal("null", Projects.GetJson());
		}

		public enum eLevel { Low = 5, High = 10 }

		public class cNamedConfig
		{
			[RegConfig("ServerName")] public string Server = "";
			[RegConfig] public eLevel Level = eLevel.Low;
		}

		[Fact]
		public void ConfigRegistryHelper_LoadsWhatSaveWrote_UnderTheRegistryName_EnumsByValue()
		{
			const string RegPath = @"Software\Liam.Tests\ConfigRegistryHelper";
			Registry.CurrentUser.DeleteSubKeyTree(RegPath, false);
			cConfigRegistryHelper.Save(RegPath, new cNamedConfig { Server = "graph.liam.test", Level = eLevel.High });

			var Loaded = new cNamedConfig();
			cConfigRegistryHelper.Load(RegPath, Loaded);
			Assert.Equal("graph.liam.test", Loaded.Server);
			Assert.Equal(eLevel.High, Loaded.Level);
		}
	}
}
