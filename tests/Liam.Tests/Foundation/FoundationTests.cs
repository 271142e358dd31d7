/*
 * Tests LIAM building blocks that need no server. It covers custom-tag substitution in
 * cLiamProviderData and plug-in loading when the library file is absent. It also covers the file
 * logger's level filter and file naming, and the refusal of licences that fail checking.
 * Convention gives several naming conventions identical templates so that only their scopes
 * differ. LicenseString Base64-encodes a licence XML with a chosen product id and signature.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using LORDALIX.LIAM;
using LORDALIX.Logging;
using LORDALIX.Matrix42.ServerInfo;
using Xunit;

namespace Liam.Tests.Foundation
{
	public class FoundationTests
	{
		/// <summary>
		/// Every template contains {{PREFIX}}, but only NamingTemplate contains {{SCOPETAG}}, so
		/// the scope-dependent substitution shows in that field alone.
		/// </summary>
		static cLiamNamingConvention Convention(eLiamAccessRoleScopes scope) => new cLiamNamingConvention
		{
			Scope = scope,
			NamingTemplate = "{{PREFIX}}_{{SCOPETAG}}_RW",
			DescriptionTemplate = "{{PREFIX}} area",
			Wildcard = "{{PREFIX}}_*"
		};

		[Fact]
		public void ReplaceCustomTags_FillsTagsAndScopeTagOnlyForMatchingScope()
		{
			var data = new cLiamProviderData { GroupFilter = "(cn={{PREFIX}}_{{Filesystem_GroupDomainLocalTag}}*)" };
			data.NamingConventions.Add(Convention(eLiamAccessRoleScopes.Global));
			data.NamingConventions.Add(Convention(eLiamAccessRoleScopes.DomainLocal));
			data.NamingConventions.Add(Convention(eLiamAccessRoleScopes.Universal));
			data.NamingConventions.Add(Convention(eLiamAccessRoleScopes.DomainLocal));
			data.CustomTags["PREFIX"] = "ACME";
			data.CustomTags["Filesystem_GroupGlobalTag"] = "G";
			data.CustomTags["Filesystem_GroupDomainLocalTag"] = "DL";

			// Worked through: PREFIX becomes ACME everywhere. SCOPETAG takes G for the Global
			// convention and DL for DomainLocal. The Universal convention keeps {{SCOPETAG}}
			// because no Universal tag is set. GroupFilter names the DomainLocal tag directly and
			// so also gets DL.
			data.ReplaceCustomTags();

			Assert.Equal("ACME_G_RW", data.NamingConventions[0].NamingTemplate);
			Assert.Equal("ACME_DL_RW", data.NamingConventions[1].NamingTemplate);
			Assert.Equal("ACME_{{SCOPETAG}}_RW", data.NamingConventions[2].NamingTemplate);
			Assert.Equal("ACME area", data.NamingConventions[0].DescriptionTemplate);
			Assert.Equal("ACME_*", data.NamingConventions[1].Wildcard);
			Assert.Equal("(cn=ACME_DL*)", data.GroupFilter);
		}

		[Fact]
		public void CreateInstance_MissingPluginLibrary_ReturnsNullAndLogs()
		{
			string log = Path.Combine(Path.GetTempPath(), "liam-foundation-" + Guid.NewGuid().ToString("N"), "LIAM.log");
			// Points the default logger at a new, empty file so that the load failure can be
			// searched for afterwards.
			cLogManagerFile.CreateInstance(log);
			var data = new cLiamProviderData { ProviderType = eLiamProviderTypes.Sharepoint };

			// The Sharepoint plug-in library is not present, so CreateInstance returns null and
			// logs the file name it looked for.
			Assert.Null(cLiamProviderBase.CreateInstance(new cLiamConfiguration(), data));

			Assert.Contains("LiamSharepoint.dll", File.ReadAllText(log));
		}

		[Fact]
		public void FileLogger_WritesEntriesOfItsLevelUnderItsPath()
		{
			string dir = Path.Combine(Path.GetTempPath(), "liam-log-" + Guid.NewGuid().ToString("N"));
			// Given a directory and an assembly, the log file is named after the assembly
			// (Liam.Tests.log), and the new logger becomes cLogManager.DefaultLogger.
			cLogManagerFile logger = cLogManagerFile.CreateInstance(dir, typeof(FoundationTests).Assembly);
			Assert.Same(logger, cLogManager.DefaultLogger);

			cLogManager.LogEntry("visible entry", LogLevels.Warning);
			// The Debug entry lies below the logger's level and is not written, while the Warning
			// entry and the exception are.
			cLogManager.LogEntry("hidden entry", LogLevels.Debug);
			cLogManager.LogException(new InvalidOperationException("broken"));

			string text = File.ReadAllText(Path.Combine(dir, "Liam.Tests.log"));
			Assert.Contains("[Warning] visible entry", text);
			Assert.DoesNotContain("hidden entry", text);
			Assert.Contains("InvalidOperationException: broken", text);
		}

		static string LicenseString(Guid product, string signature) => Convert.ToBase64String(Encoding.UTF8.GetBytes(
			$"<LordalixLicense><Data ProductId=\"{product}\"><License><Module Id=\"{Guid.NewGuid()}\" Name=\"MsTeams\" ValidUntil=\"2099-12-31\"/>" +
			$"<Matrix42-ESM><Portal Server=\"*\"/></Matrix42-ESM></License></Data><Signature>{signature}</Signature></LordalixLicense>"));

		[Theory]
		[InlineData(true, "AAAA")]
		[InlineData(false, "AAAA")]
		public void License_IsRefusedAndModulesStayEmpty(bool ownProduct, string signature)
		{
			Guid product = Guid.NewGuid();
			// The licence object is bound to this product id. One case passes a licence for the
			// same product and the other a licence for a different product, and both carry a
			// signature that fails checking.
			var license = new cLORDALIXLicenseM42ESM(product);

			Assert.False(license.LoadFromString(LicenseString(ownProduct ? product : Guid.NewGuid(), signature)));
			// Input that is not Base64 licence data is refused too. Neither refused load sets
			// IsValid or fills Modules, even though the XML named a module.
			Assert.False(license.LoadFromString("not a licence"));

			Assert.False(license.IsValid);
			Assert.Empty(license.Modules);
		}
	}
}
