/*
 * Drives the diagnostics ProviderTestSession with the real plug-in factory and checks the last
 * line it logs. The cases are a working NTFS setup, a licence refusal from the Teams plug-in and a
 * provider type with no plug-in.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Liam.Tests.Common;
using LiamWorkflowDiagnostics;
using LORDALIX.LIAM;
using Xunit;

namespace Liam.Tests.Diagnostics
{
	/// <summary>
	/// The diagnostics tool's session with the program's own factory, the plug-in loader.
	/// </summary>
	public class ProviderTestSessionTests
	{
		/// <summary>
		/// Receives every session message; tests check the last one.
		/// </summary>
		readonly List<string> Log = new List<string>();

		/// <summary>
		/// The second argument is the text shown in place of the secret; null here.
		/// </summary>
		Task<bool> Initialize(cLiamProviderData Data) =>
			new ProviderTestSession(Log.Add).InitializeAsync(Data, null, d => cLiamProviderBase.CreateInstance(new cLiamConfiguration(), d));

		/// <summary>
		/// Logs on in NetBIOS form, DOMAIN\Administrator, with the seeded password.
		/// </summary>
		static cLiamProviderData Setup(eLiamProviderTypes Type, string RootPath = "") => new cLiamProviderData
		{
			ProviderType = Type,
			Domain = TestDomain.Domain,
			RootPath = RootPath,
			Credential = new cLiamCredential { Identification = TestDomain.Netbios + "\\Administrator", Secret = TestDomain.Password }
		};

		[Fact]
		public async Task NtfsSetup_LogsOn_SanitisedJsonMasksSecret()
		{
			string Share = Path.Combine(Path.GetTempPath(), "liam-diag-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(Share);
			var Session = new ProviderTestSession(Log.Add);

			Assert.True(await Session.InitializeAsync(Setup(eLiamProviderTypes.Ntfs, Share), "#####", d => cLiamProviderBase.CreateInstance(new cLiamConfiguration(), d)));

			Assert.Equal("Logon erfolgreich.", Log[Log.Count - 1]);
			// The sanitised JSON shows the mask and the log never shows the password, yet the
			// provider data keeps the real secret.
			Assert.Contains("\"Secret\": \"#####\"", Session.SanitizedConfigJson);
			Assert.DoesNotContain(TestDomain.Password, string.Join("\n", Log));
			Assert.Equal(TestDomain.Password, Session.ProviderData.Credential.Secret);
			Assert.Equal("LiamNtfs", Session.Provider.GetType().Assembly.GetName().Name);
		}

		[Fact]
		public async Task MsTeamsSetup_EndsInLicenceRefusal()
		{
			TestLicense.EnsureCreated();

			Assert.False(await Initialize(Setup(eLiamProviderTypes.MsTeams)));

			Assert.Equal("Logon fehlgeschlagen: License not valid", Log[Log.Count - 1]);
		}

		[Fact]
		public async Task SetupWithoutPlugin_IsReportedByFactory()
		{
			// With no Sharepoint plug-in the factory yields nothing, and the session logs that.
			Assert.False(await Initialize(Setup(eLiamProviderTypes.Sharepoint)));

			Assert.StartsWith("Provider-Fabrik lieferte kein Objekt", Log[Log.Count - 1]);
		}
	}
}
