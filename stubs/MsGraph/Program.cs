// Stand-in for Microsoft Graph (v1.0 and beta) and the Microsoft identity platform token endpoint,
// so the Graph client and the MS Teams parts run on this machine. An HTTP server on 127.0.0.1 (port
// from the command line) that keeps its state in memory, seeded from MsGraph.seed.json beside it (or
// the file named second on the command line). It answers only the requests the client sends,
// computed from that state, and changes the state on writes. Run: mono MsGraph.exe <port> [seed]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MsGraphStub
{
	class GraphException : Exception
	{
		public int Status; public string Code;
		public GraphException(int Status, string Code, string Message) : base(Message) { this.Status = Status; this.Code = Code; }
	}

	class Reply
	{
		public int Status = 200; public JToken Body; public string Location;
	}

	class Program
	{
		static void Main(string[] args)
		{
			int port = int.Parse(args[0]);
			string seed = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MsGraph.seed.json");
			var graph = new Graph(JObject.Parse(File.ReadAllText(seed)), "http://127.0.0.1:" + port);
			var listener = new HttpListener();
			listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
			listener.Start();
			Console.WriteLine("MsGraph stand-in listening on http://127.0.0.1:" + port + "/");
			while (true)
				graph.Handle(listener.GetContext());
		}
	}

	/// <summary>
	/// The state: the seed's objects, with internal fields named with a leading "_" (members,
	/// owners, drive, channels, items, parent, permissions, channel folders). Answers are copies
	/// without those fields, with the computed ones added.
	/// </summary>
	class Graph
	{
		readonly JObject Tenant, App;
		readonly JArray Users, Groups, Drives;
		readonly Dictionary<string, JObject> Operations = new Dictionary<string, JObject>();
		readonly Dictionary<string, DateTime> Tokens = new Dictionary<string, DateTime>();
		readonly byte[] Key = Guid.NewGuid().ToByteArray();
		readonly string BaseUrl;
		string Version;

		public Graph(JObject Seed, string BaseUrl)
		{
			Tenant = (JObject)Seed["tenant"]; App = (JObject)Seed["application"];
			Users = (JArray)Seed["users"]; Groups = (JArray)Seed["groups"]; Drives = (JArray)Seed["drives"];
			this.BaseUrl = BaseUrl;
		}

		public void Handle(HttpListenerContext Context)
		{
			Reply r;
			try
			{
				var req = Context.Request;
				string path = Regex.Replace(Uri.UnescapeDataString(req.Url.AbsolutePath), @"(\w+)\('([^']*)'\)", "$1/$2");
				string[] s = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
				string body = new StreamReader(req.InputStream, Encoding.UTF8).ReadToEnd();
				if (req.HttpMethod == "POST" && s.Length == 4 && s[1] == "oauth2" && s[3] == "token")
					r = Token(s[0], HttpUtility.ParseQueryString(body));
				else if (s.Length > 1 && (s[0] == "v1.0" || s[0] == "beta"))
				{
					string auth = req.Headers["Authorization"] ?? "";
					// Only tokens this process issued and still holds are accepted, so a restart
					// voids every earlier token; Microsoft Graph instead checks the token's
					// signature and claims.
					if (!auth.StartsWith("Bearer ") || !Tokens.TryGetValue(auth.Substring(7), out DateTime exp) || exp < DateTime.UtcNow)
						throw new GraphException(401, "InvalidAuthenticationToken", "Access token is missing, invalid or expired.");
					Version = s[0];
					var q = HttpUtility.ParseQueryString(req.Url.Query);
					r = Route(req.HttpMethod, string.Join("/", s.Skip(1)), s.Skip(1).ToArray(), q["$filter"], q["$select"], body.Length > 0 ? JObject.Parse(body) : null);
				}
				else
					throw new GraphException(404, "NotFound", "No such endpoint: " + path);
			}
			catch (Exception E)
			{
				var g = E as GraphException ?? new GraphException(400, "BadRequest", E.Message);
				// Token endpoint failures get this same nested Graph error object, whereas the
				// Microsoft identity platform answers OAuth errors with top-level error and
				// error_description fields.
				r = new Reply { Status = g.Status, Body = new JObject { ["error"] = new JObject { ["code"] = g.Code, ["message"] = g.Message } } };
			}
			var resp = Context.Response;
			resp.StatusCode = r.Status;
			if (r.Location != null) resp.RedirectLocation = r.Location;
			byte[] data = r.Body == null ? new byte[0] : Encoding.UTF8.GetBytes(r.Body.ToString(Formatting.None));
			if (r.Body != null) resp.ContentType = "application/json";
			resp.ContentLength64 = data.Length;
			resp.OutputStream.Write(data, 0, data.Length);
			resp.Close();
		}

		// ---------------------------------------------------------------- token endpoint

		Reply Token(string TenantName, System.Collections.Specialized.NameValueCollection Form)
		{
			if (!Same(TenantName, (string)Tenant["id"]) && !Same(TenantName, (string)Tenant["domain"]))
				throw new GraphException(400, "invalid_request", "Tenant '" + TenantName + "' not found.");
			// Only the client_credentials grant with a client secret is taken here; the real token
			// endpoint also serves other grants and certificate assertions.
			if (Form["grant_type"] != "client_credentials")
				throw new GraphException(400, "unsupported_grant_type", "Only client_credentials is supported.");
			if (Form["client_id"] != (string)App["appId"])
				throw new GraphException(400, "unauthorized_client", "Application '" + Form["client_id"] + "' not found in the tenant.");
			if (Form["client_secret"] != (string)App["secret"])
				throw new GraphException(401, "invalid_client", "Invalid client secret provided.");
			if (Form["scope"] == null || !Form["scope"].EndsWith("/.default"))
				throw new GraphException(400, "invalid_scope", "The scope must name a resource's /.default.");
			long now = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
			var payload = new JObject
			{
				["aud"] = "https://graph.microsoft.com", ["iss"] = "https://sts.windows.net/" + Tenant["id"] + "/", ["iat"] = now, ["nbf"] = now, ["exp"] = now + 3599,
				["appid"] = App["appId"], ["app_displayname"] = App["displayName"], ["tid"] = Tenant["id"], ["roles"] = App["roles"]
			};
			string unsigned = B64("{\"alg\":\"HS256\",\"typ\":\"JWT\"}") + "." + B64(payload.ToString(Formatting.None));
			// Signed with HMAC-SHA256 under a key made fresh each run, unlike the identity
			// platform's tokens, which are RS256-signed with published keys.
			string token = unsigned + "." + B64(new HMACSHA256(Key).ComputeHash(Encoding.ASCII.GetBytes(unsigned)));
			Tokens[token] = DateTime.UtcNow.AddSeconds(3599);
			return new Reply { Body = new JObject { ["token_type"] = "Bearer", ["expires_in"] = 3599, ["ext_expires_in"] = 3599, ["access_token"] = token } };
		}

		static string B64(string Text) => B64(Encoding.UTF8.GetBytes(Text));
		static string B64(byte[] Data) => Convert.ToBase64String(Data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
		static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

		// ---------------------------------------------------------------- routing

		Reply Route(string Method, string Path, string[] s, string Filter, string Select, JObject Body)
		{
			string key = Method + " " + new[] {
				"groups", "groups/*", "groups/*/members", "groups/*/owners", "groups/*/transitiveMembers", "groups/*/drive",
				"groups/*/members/$ref", "groups/*/owners/$ref", "groups/*/members/*/$ref", "groups/*/owners/*/$ref",
				"users/*", "applications", "drives/*", "drives/*/root", "drives/*/items/*", "drives/*/items/*/children",
				"drives/*/items/*/permissions", "drives/*/items/*/permissions/*", "drives/*/items/*/invite",
				"drives/*/items/*/permissions/*/revokeGrants", "teams/*/channels", "teams/*/channels/*",
				"teams/*/channels/*/filesFolder", "teams/*/clone", "teams/*/operations/*" }.FirstOrDefault(x => Regex.IsMatch(Path, "^" + Regex.Escape(x).Replace("\\*", "[^/]+") + "$"));
			switch (key)
			{
				case "GET groups": return List("groups", Groups.Cast<JObject>().Select(Out), Filter, Select);
				case "GET groups/*": return Entity("groups", Out(Group(s[1])));
				case "GET groups/*/members":
				case "GET groups/*/owners": return List("directoryObjects", Group(s[1])["_" + s[2]].Select(id => DirectoryObject((string)id)), Filter, Select);
				case "GET groups/*/transitiveMembers": return List("directoryObjects", Transitive(Group(s[1]), new HashSet<string>()), Filter, Select);
				case "GET groups/*/drive": return Entity("drives", Out(Drive((string)Group(s[1])["_drive"])));
				case "POST groups/*/members/$ref":
				case "POST groups/*/owners/$ref":
				{
					var list = (JArray)Group(s[1])["_" + s[2]];
					string id = ((string)Body["@odata.id"] ?? "").Split('/').Last();
					DirectoryObject(id);
					if (list.Any(x => (string)x == id))
						throw new GraphException(400, "Request_BadRequest", "One or more added object references already exist for the following modified properties: '" + s[2] + "'.");
					list.Add(id);
					return new Reply { Status = 204 };
				}
				case "DELETE groups/*/members/*/$ref":
				case "DELETE groups/*/owners/*/$ref":
				{
					var entry = Group(s[1])["_" + s[2]].FirstOrDefault(x => (string)x == s[3]);
					if (entry == null) throw new GraphException(404, "Request_ResourceNotFound", "'" + s[3] + "' is not in the " + s[2] + " of the group.");
					entry.Remove();
					return new Reply { Status = 204 };
				}
				case "GET users/*":
				{
					var u = Users.FirstOrDefault(x => Same((string)x["id"], s[1]) || Same((string)x["userPrincipalName"], s[1]));
					if (u == null) throw new GraphException(404, "Request_ResourceNotFound", "Resource '" + s[1] + "' does not exist.");
					// The whole seed record is returned and $select is not applied to single
					// entities, while Microsoft Graph returns a default property set or the
					// selected one.
					return Entity("users", (JObject)u.DeepClone());
				}
				case "GET applications": return List("applications", new[] { Out(App) }, Filter, Select);
				case "GET drives/*": return Entity("drives", Out(Drive(s[1])));
				case "GET drives/*/root": return Entity("drives/root", ItemOut(Drive(s[1]), Item(s[1], null)));
				case "GET drives/*/items/*": return Entity("drives/items", ItemOut(Drive(s[1]), Item(s[1], s[3])));
				case "GET drives/*/items/*/children":
				{
					var d = Drive(s[1]); Item(s[1], s[3]);
					return List("drives/items", d["_items"].Where(x => (string)x["_parent"] == s[3]).Select(x => ItemOut(d, (JObject)x)), Filter, Select);
				}
				case "GET drives/*/items/*/permissions": return List("permissions", Permissions(s[1], s[3]), Filter, Select);
				case "DELETE drives/*/items/*/permissions/*":
					Permission(s[1], s[3], s[5]).Remove();
					return new Reply { Status = 204 };
				case "POST drives/*/items/*/invite":
				{
					var perms = (JArray)Item(s[1], s[3])["_permissions"];
					var added = new JArray();
					foreach (JObject rc in Body["recipients"])
					{
						var who = Users.FirstOrDefault(u => Matches((JObject)u, rc)) ?? Groups.FirstOrDefault(g => Matches((JObject)g, rc));
						// An unknown recipient is refused here, and sendInvitation, requireSignIn
						// and message in the body are not read; Microsoft Graph can also invite
						// people outside the tenant.
						if (who == null) throw new GraphException(400, "invalidRequest", "Recipient " + rc.ToString(Formatting.None) + " is not known in the tenant.");
						var p = new JObject { ["id"] = Guid.NewGuid().ToString("N"), ["roles"] = Body["roles"], ["grantedTo"] = new JObject { [Users.Contains(who) ? "user" : "group"] = who["id"] } };
						perms.Add(p);
						added.Add(PermissionOut(p, null, null));
					}
					return new Reply { Body = new JObject { ["value"] = added } };
				}
				case "POST drives/*/items/*/permissions/*/revokeGrants":
				{
					var p = Permission(s[1], s[3], s[5]);
					if (p["link"] == null) throw new GraphException(400, "invalidRequest", "Grants can only be revoked from sharing links.");
					foreach (JObject g in Body["grantees"])
						foreach (var i in p["grantedToIdentities"].ToList())
							if (i.Values().Any(v => Matches(Resolve(v), g))) i.Remove();
					return new Reply { Body = PermissionOut(p, null, null) };
				}
				case "GET teams/*/channels": return List("teams/channels", Team(s[1])["_channels"].Select(c => Out((JObject)c)), Filter, Select);
				case "GET teams/*/channels/*": return Entity("teams/channels", Out(Channel(s[1], s[3])));
				case "GET teams/*/channels/*/filesFolder":
				{
					var c = Channel(s[1], s[3]);
					string driveId = (string)(c["_drive"] ?? Group(s[1])["_drive"]);
					return Entity("drives/items", ItemOut(Drive(driveId), Item(driveId, (string)c["_folder"])));
				}
				case "POST teams/*/clone": return Clone(Team(s[1]), Body);
				case "GET teams/*/operations/*":
					Team(s[1]);
					if (!Operations.TryGetValue(s[3], out JObject op) || (string)op["targetResourceId"] != s[1])
						throw new GraphException(404, "NotFound", "Operation '" + s[3] + "' not found.");
					return Entity("teams/operations", op);
			}
			throw new GraphException(400, "BadRequest", "Unsupported request: " + Method + " " + Path);
		}

		// ---------------------------------------------------------------- answers

		Reply Entity(string Set, JObject o)
		{
			o.AddFirst(new JProperty("@odata.context", BaseUrl + "/" + Version + "/$metadata#" + Set + "/$entity"));
			return new Reply { Body = o };
		}

		/// <summary>
		/// Filters supported: "prop eq 'value'" and "prop/any(x:x eq 'value')"; select keeps the named properties.
		/// </summary>
		Reply List(string Set, IEnumerable<JObject> Items, string Filter, string Select)
		{
			// Only the two filter shapes below are served, anything else being a 400; $top,
			// $orderby and $count are not read and there is no paging, so the whole list comes
			// back in one page without @odata.nextLink, unlike Microsoft Graph.
			if (Filter != null)
			{
				var any = Regex.Match(Filter, @"^(\w+)/any\(x:x eq '(.*)'\)$", RegexOptions.IgnoreCase);
				var eq = Regex.Match(Filter, @"^(\w+) eq '(.*)'$");
				if (any.Success) Items = Items.Where(o => o[any.Groups[1].Value] is JArray a && a.Any(v => Same((string)v, any.Groups[2].Value.Replace("''", "'"))));
				else if (eq.Success) Items = Items.Where(o => Same((string)o[eq.Groups[1].Value], eq.Groups[2].Value.Replace("''", "'")));
				else throw new GraphException(400, "BadRequest", "Unsupported filter: " + Filter);
			}
			if (Select != null)
			{
				var keep = Select.Split(',');
				Items = Items.Select(o => new JObject(o.Properties().Where(p => keep.Contains(p.Name))));
			}
			return new Reply { Body = new JObject { ["@odata.context"] = BaseUrl + "/" + Version + "/$metadata#" + Set, ["value"] = new JArray(Items) } };
		}

		static JObject Out(JObject o) => new JObject(o.Properties().Where(p => !p.Name.StartsWith("_")).Select(p => new JProperty(p.Name, p.Value.DeepClone())));

		JObject ItemOut(JObject Drive, JObject Item)
		{
			var o = Out(Item);
			o["parentReference"] = new JObject { ["driveId"] = Drive["id"], ["id"] = Item["_parent"] };
			if (o["folder"] != null) o["folder"] = new JObject { ["childCount"] = Drive["_items"].Count(x => (string)x["_parent"] == (string)Item["id"]) };
			return o;
		}

		/// <summary>
		/// The item's own permissions, then those of each folder above it, marked inheritedFrom.
		/// </summary>
		IEnumerable<JObject> Permissions(string DriveId, string ItemId)
		{
			for (var i = Item(DriveId, ItemId); i != null; i = (string)i["_parent"] == null ? null : Item(DriveId, (string)i["_parent"]))
				foreach (JObject p in i["_permissions"])
					yield return PermissionOut(p, (string)i["id"] == ItemId ? null : (string)i["id"], DriveId);
		}

		JObject PermissionOut(JObject p, string InheritedFrom, string DriveId)
		{
			var o = Out(p);
			if (o["grantedTo"] is JObject to) o["grantedTo"] = Identity(to);
			if (o["grantedToIdentities"] is JArray ids) o["grantedToIdentities"] = new JArray(ids.Select(x => Identity((JObject)x)));
			if (InheritedFrom != null) o["inheritedFrom"] = new JObject { ["driveId"] = DriveId, ["id"] = InheritedFrom };
			return o;
		}

		/// <summary>
		/// An identity set names users and groups by id; the answer gives their id, name and mail.
		/// </summary>
		JObject Identity(JObject Set) => new JObject(Set.Properties().Select(p => new JProperty(p.Name, Resolve(p.Value))));

		JObject Resolve(JToken Ref)
		{
			if (!(Ref is JValue)) return (JObject)Ref;
			var o = DirectoryObject((string)Ref);
			return new JObject { ["id"] = o["id"], ["displayName"] = o["displayName"], ["email"] = o["mail"] ?? o["userPrincipalName"] };
		}

		/// <summary>
		/// A drive recipient or grantee names an object by objectId, or by email (mail or UPN).
		/// </summary>
		static bool Matches(JObject o, JObject Recipient) =>
			(string)Recipient["objectId"] != null ? Same((string)o["id"], (string)Recipient["objectId"])
			: (string)Recipient["email"] != null && (Same((string)o["mail"], (string)Recipient["email"]) || Same((string)o["userPrincipalName"], (string)Recipient["email"]) || Same((string)o["email"], (string)Recipient["email"]));

		IEnumerable<JObject> Transitive(JObject Group, HashSet<string> Seen)
		{
			foreach (string id in Group["_members"])
			{
				if (!Seen.Add(id)) continue;
				var o = DirectoryObject(id);
				yield return o;
				if ((string)o["@odata.type"] == "#microsoft.graph.group")
					foreach (var x in Transitive(this.Group(id), Seen)) yield return x;
			}
		}

		Reply Clone(JObject Source, JObject Body)
		{
			string name = (string)Body["displayName"];
			if (string.IsNullOrEmpty(name)) throw new GraphException(400, "BadRequest", "displayName is required.");
			// Only channels and members in partsToClone take effect, members also bringing the
			// owners; apps, tabs and settings are not copied, and mailNickname is not checked
			// although Microsoft Graph requires it.
			var parts = ((string)Body["partsToClone"] ?? "").Split(',');
			string id = Guid.NewGuid().ToString(), driveId = "b!" + Guid.NewGuid().ToString("N"), rootId = Guid.NewGuid().ToString("N");
			var items = new JArray(new JObject { ["id"] = rootId, ["name"] = "root", ["folder"] = new JObject(), ["_parent"] = null, ["_permissions"] = new JArray() });
			var channels = new JArray();
			if (parts.Contains("channels"))
				foreach (JObject c in Source["_channels"])
				{
					var n = Out(c);
					n["id"] = "19:" + Guid.NewGuid().ToString("N") + "@thread.tacv2";
					n["_folder"] = Guid.NewGuid().ToString("N");
					items.Add(new JObject { ["id"] = n["_folder"], ["name"] = c["displayName"], ["folder"] = new JObject(), ["_parent"] = rootId, ["_permissions"] = new JArray() });
					channels.Add(n);
				}
			Drives.Add(new JObject { ["id"] = driveId, ["name"] = "Documents", ["driveType"] = "documentLibrary", ["_items"] = items });
			Groups.Add(new JObject
			{
				["id"] = id, ["displayName"] = name, ["description"] = Body["description"] ?? Source["description"],
				["visibility"] = Body["visibility"] ?? Source["visibility"], ["mailEnabled"] = true,
				["mail"] = (string)Body["mailNickname"] + "@" + Tenant["domain"], ["resourceProvisioningOptions"] = new JArray("Team"),
				["_members"] = parts.Contains("members") ? Source["_members"].DeepClone() : new JArray(),
				["_owners"] = parts.Contains("members") ? Source["_owners"].DeepClone() : new JArray(),
				["_drive"] = driveId, ["_channels"] = channels
			});
			string opId = Guid.NewGuid().ToString();
			string now = DateTime.UtcNow.ToString("o");
			// The operation is stored as already succeeded, so the clone is finished before the
			// 202 goes out; in Microsoft Graph the copy runs asynchronously and the operation may
			// first report notStarted or inProgress.
			Operations[opId] = new JObject
			{
				["id"] = opId, ["operationType"] = "cloneTeam", ["createdDateTime"] = now, ["status"] = "succeeded", ["lastActionDateTime"] = now,
				["attemptsCount"] = 1, ["targetResourceId"] = id, ["targetResourceLocation"] = "/groups('" + id + "')", ["error"] = null
			};
			return new Reply { Status = 202, Location = "/teams('" + id + "')/operations('" + opId + "')" };
		}

		// ---------------------------------------------------------------- look-ups (404 when missing)

		static JObject Find(JToken List, string Id, string Code, string What)
		{
			var o = List?.FirstOrDefault(x => (string)x["id"] == Id) as JObject;
			if (o == null) throw new GraphException(404, Code, What + " '" + Id + "' does not exist.");
			return o;
		}

		JObject Group(string Id) => Find(Groups, Id, "Request_ResourceNotFound", "Group");
		JObject Drive(string Id) => Find(Drives, Id, "itemNotFound", "Drive");

		JObject Team(string Id)
		{
			var g = Find(Groups, Id, "NotFound", "Team");
			if (!g["resourceProvisioningOptions"].Any(x => (string)x == "Team")) throw new GraphException(404, "NotFound", "No team found with Group Id " + Id);
			return g;
		}

		JObject Channel(string TeamId, string Id) => Find(Team(TeamId)["_channels"], Id, "NotFound", "Channel");

		JObject Item(string DriveId, string Id)
		{
			var items = Drive(DriveId)["_items"];
			return Id == null ? (JObject)items.First(x => (string)x["_parent"] == null) : Find(items, Id, "itemNotFound", "Item");
		}

		JObject Permission(string DriveId, string ItemId, string Id) => Find(Item(DriveId, ItemId)["_permissions"], Id, "itemNotFound", "Permission");

		JObject DirectoryObject(string Id)
		{
			var u = Users.FirstOrDefault(x => (string)x["id"] == Id);
			if (u != null) { var o = (JObject)u.DeepClone(); o.AddFirst(new JProperty("@odata.type", "#microsoft.graph.user")); return o; }
			var g = Out(Group(Id));
			g.AddFirst(new JProperty("@odata.type", "#microsoft.graph.group"));
			return g;
		}
	}
}
