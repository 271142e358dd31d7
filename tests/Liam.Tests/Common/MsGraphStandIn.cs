using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using LORDALIX.MsGraph;
using Xunit;

namespace Liam.Tests.Common
{
	/// <summary>
	/// Starts the Graph stand-in (stubs/MsGraph, copied beside the tests as MsGraph.exe with its
	/// seed) under mono on a free 127.0.0.1 port, points the Graph and login URLs at it and stops it
	/// on dispose. Each start begins with the seed's state. Use [Collection("MsGraph")] (one server
	/// for all classes in it) or IClassFixture&lt;MsGraphStandIn&gt;.
	/// </summary>
	public sealed class MsGraphStandIn : IDisposable
	{
		public const string Tenant = "liam.test";
		public const string ClientId = "8f6d2c1a-3b4e-4f5a-9c7d-1e2f3a4b5c6d";
		public const string Secret = "Liam.Graph.Secret.2024";

		public string Url { get; }
		readonly Process Server;

		public MsGraphStandIn()
		{
			var Probe = new TcpListener(IPAddress.Loopback, 0);
			Probe.Start();
			int Port = ((IPEndPoint)Probe.LocalEndpoint).Port;
			Probe.Stop();
			string Exe = Path.Combine(Path.GetDirectoryName(new Uri(typeof(MsGraphStandIn).Assembly.CodeBase).LocalPath), "MsGraph.exe");
			Server = Process.Start(new ProcessStartInfo("mono", "\"" + Exe + "\" " + Port) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
			string Line = Server.StandardOutput.ReadLine();
			if (Line == null || !Line.Contains("listening"))
				throw new InvalidOperationException("The MsGraph stand-in did not start: " + Line + Server.StandardError.ReadToEnd());
			Url = "http://127.0.0.1:" + Port + "/";
			cMsGraphBase.GraphUrl = cMsGraphBase.LoginBaseUrl = Url;
			Environment.SetEnvironmentVariable("MSGRAPH_URL", Url);
			Environment.SetEnvironmentVariable("MSGRAPH_LOGIN_URL", Url);
		}

		public static cMsGraphLogonInfo LogonInfo(string ClientSecret = Secret) => new cMsGraphLogonInfo { Tenant = Tenant, ClientID = ClientId, ClientSecret = ClientSecret };

		public void Dispose()
		{
			if (!Server.HasExited)
				Server.Kill();
			Server.Dispose();
		}
	}

	[CollectionDefinition("MsGraph")]
	public class MsGraphCollection : ICollectionFixture<MsGraphStandIn>
	{
	}
}
