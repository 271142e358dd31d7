/*
 * Tests that call the web API controller's routes through an HttpClient on an in-memory server,
 * built from the data file next to the test assembly. Send builds a new server and client for each
 * request, so tests share nothing except the file. The file's licence is unsigned, so the licence
 * routes report nothing. The provider and permission routes answer with a licence refusal, and
 * export is forbidden. Version info, password encryption and the booking CSV export still work.
 * GET on the password and granting routes is rejected.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;
using update4u.SPS.Security;
using Xunit;

namespace Liam.Tests.WebApi
{
	/// <summary>The controller's routes, through requests to the example's in-memory server over the example's data file.</summary>
	public class WebApiTests
	{
		/// <summary>
		/// Route prefix put in front of every request path.
		/// </summary>
		const string Api = "api/LORDALIXLiamWebApi/";
		/// <summary>
		/// Object ids of two data areas whose bookings are in the data file; the CSV tests expect
		/// their rows.
		/// </summary>
		const string Projects = "3f2b8c1e-5d47-4a90-b6e2-7c1d9e0a4f21", Finance = "7e9d4a20-1c3b-4f86-a5d2-0b8e6f4c2d13";
		/// <summary>
		/// A new GUID each run. It is put into the provider routes through string.Format.
		/// </summary>
		static readonly string Id = Guid.NewGuid().ToString();

		/// <summary>
		/// Blocks on .Result, so each test stays synchronous. A body is added, as UTF-8 JSON, only
		/// when json is given.
		/// </summary>
		static HttpResponseMessage Send(string verb, string route, string json = null)
		{
			var client = new HttpClient(WebApiHost.Program.CreateServer(Path.Combine(Path.GetDirectoryName(typeof(WebApiTests).Assembly.Location), "Matrix42Data.xml")));
			var request = new HttpRequestMessage(new HttpMethod(verb), "http://localhost/" + Api + route);
			if (json != null) request.Content = new StringContent(json, Encoding.UTF8, "application/json");
			return client.SendAsync(request).Result;
		}

		static string Body(HttpResponseMessage response) => response.Content.ReadAsStringAsync().Result;

		[Fact]
		public void LicenceRoutes_RefuseTheUnsignedLicenceOfTheDataFile()
		{
			// The same unsigned licence makes all three routes report nothing: false for the load,
			// null for the information and an empty module list.
			Assert.Equal("false", Body(Send("GET", "loadLicense?force=true")));
			Assert.Equal("null", Body(Send("GET", "getLicenseInformation")));
			Assert.Equal("[]", Body(Send("GET", "getLicensedModules")));
		}

		[Fact]
		public void GetVersionInfo_NamesTheControllerAssembly()
		{
			JObject info = JObject.Parse(Body(Send("GET", "getVersionInfo")));
			Assert.Equal("LiamM42WebApi.dll", (string)info["AssemblyName"]);
			Assert.Equal(typeof(LORDALIX.LIAM.LiamM42WebApiController).Assembly.GetName().Version.ToString(), (string)info["AssemblyVersion"]);
		}

		[Fact]
		public void EncryptPassword_GivesTextThePlatformDecrypts()
		{
			// The request body is a JSON string literal, and so is the answer. Parsing it and
			// calling ToString gives the raw cipher text to hand to the platform's CryptoManager.
			string encrypted = JToken.Parse(Body(Send("POST", "encryptPassword", "\"S3cret;\""))).ToString();
			Assert.True(CryptoManager.Instance.TryDecryptDBText(encrypted, out string password));
			Assert.Equal("S3cret;", password);
		}

		[Theory]
		[InlineData("encryptPassword?Password=S3cret%3B")]
		[InlineData("grantPermissionByEMail_Debug?UID=x&EMail=alice%40liam.test&AccessType=1")]
		public void SecretAndGrantingRoutes_RefuseGet(string route)
		{
			// Both routes take their values only by POST, so a GET answers 405 before any licence
			// check.
			Assert.Equal(HttpStatusCode.MethodNotAllowed, Send("GET", route).StatusCode);
		}

		[Fact]
		public void GetCSVBookingData_ExportsTheBookingsOfTheGivenDataAreas()
		{
			// Two Objects entries, each with one data area id, ask for the bookings of both areas.
			HttpResponseMessage response = Send("POST", "getCSVBookingData", "{\"Objects\":[{\"ObjectIds\":[\"" + Projects + "\"]},{\"ObjectIds\":[\"" + Finance + "\"]}]}");

			Assert.Equal(HttpStatusCode.OK, response.StatusCode);
			Assert.Equal("text/csv", response.Content.Headers.ContentType.MediaType);
			// With more than one data area, the file name has only the local date and no service
			// name.
			Assert.Equal($"Servicebuchungen_{DateTime.Now:yyyyMMdd}.csv", response.Content.Headers.ContentDisposition.FileName);
			// TrimEnd drops the final line break, so the split yields no empty last line.
			string[] lines = Body(response).TrimEnd().Split(new[] { Environment.NewLine }, StringSplitOptions.None);
			// "sep=;" tells spreadsheet programs that the columns are split by semicolons.
			Assert.Equal("sep=;", lines[0]);
			Assert.Equal("TechnicalName;ServiceName;ConsumerName;AccountName;ArticleID;OrderNumber;BookingID;ProvisionedDate;Deprovisioned;DeProvisioningDate", lines[1]);
			// Five lines: the sep line, the header, and three booking rows.
			Assert.Equal(5, lines.Length);
			Assert.Equal(@"\\files\projects;Projects share [Write] - LIAM;Roe, Richard;LIAM\rroe;ART-100;SR-2024-0002;1002;2024-03-04T09:30:00;true;2024-06-30T17:00:00", lines[3]);
			// A field that itself holds a semicolon is wrapped in double quotes so it stays one
			// column.
			Assert.StartsWith(@"\\files\finance;""Finance; Controlling [Read] - LIAM"";", lines[4]);
		}

		[Fact]
		public void GetCSVBookingData_OneDataArea_NamesTheFileAfterItsService()
		{
			HttpResponseMessage response = Send("POST", "getCSVBookingData", "{\"Objects\":[{\"ObjectIds\":[\"" + Projects + "\"]}]}");

			// With one data area the service name goes into the file name, and the header value is
			// quoted because the name holds a space.
			Assert.Equal($"\"Servicebuchungen_Projects share_{DateTime.Now:yyyyMMdd}.csv\"", response.Content.Headers.ContentDisposition.FileName);
		}

		[Theory]
		[InlineData("{\"Objects\":[]}", "Keine ObjectIds übergeben.")]
		[InlineData("{\"Objects\":[{}]}", "Keine gültigen ObjectIds gefunden.")]
		public void GetCSVBookingData_WithoutObjectIds_IsABadRequest(string json, string message)
		{
			HttpResponseMessage response = Send("POST", "getCSVBookingData", json);

			Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
			Assert.Equal(message, Body(response));
		}

		[Theory]
		[InlineData("GET", "initializeDataProvider?ProviderConfigClassID={0}", "false")]
		[InlineData("GET", "initializeDataProviderByObjectID?ObjectID={0}", "\"00000000-0000-0000-0000-000000000000\"")]
		[InlineData("GET", "getDataAreasFromProvider?ProviderConfigClassID={0}", "[]")]
		[InlineData("GET", "getSecurityGroupsFromProvider?ProviderConfigClassID={0}", "[]")]
		[InlineData("GET", "getDataAreasOwner?ProviderConfigClassID={0}", "\"\"")]
		[InlineData("GET", "getChildsFromUID?UID={0}%20%7C%20%5C%5Cfiles%5Cprojects", "[]")]
		[InlineData("GET", "getChildsFromDataArea?DataAreaClassID={0}", "[]")]
		[InlineData("GET", "getOwnerInfosFromDataArea?DataAreaClassID={0}", "[]")]
		[InlineData("GET", "getOwnersFromDataArea?DataAreaClassID={0}", "[]")]
		[InlineData("POST", "grantPermission?DataAreaId={0}&PersonId={0}&AccessType=1", "{\"Valid\":false,\"UserReference\":null}")]
		[InlineData("POST", "grantPermission?DataAreaId={0}&PersonId={0}&AccessType=1&AccoundId={0}", "{\"Valid\":false,\"UserReference\":null}")]
		[InlineData("POST", "revokePermission?DataAreaId={0}&PersonId={0}&AccessType=1", "{\"success\":false,\"error\":\"License not valid\"}")]
		[InlineData("POST", "grantPermissionByEMail?UID={0}&EMail=alice%40liam.test&AccessType=1", "{\"Valid\":false,\"UserReference\":null}")]
		[InlineData("POST", "revokePermissionByEMail?UID={0}&EMail=alice%40liam.test&AccessType=1", "false")]
		public void ProviderRoutes_EndInTheLicenceRefusal(string verb, string route, string answer)
		{
			// Each route still answers 200; the refusal comes in the body, in the shape that route
			// returns.
			HttpResponseMessage response = Send(verb, string.Format(route, Id));

			Assert.Equal(HttpStatusCode.OK, response.StatusCode);
			Assert.Equal(answer, Body(response));
		}

		[Fact]
		public void ExportProviderConfiguration_WithoutLicence_IsForbidden()
		{
			HttpResponseMessage response = Send("GET", "exportProviderConfiguration?ProviderConfigClassID=" + Id);

			// This route, unlike the others, answers 403 with the refusal text as a JSON string.
			Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
			Assert.Equal("\"License not valid\"", Body(response));
		}
	}
}
