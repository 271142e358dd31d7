// Stand-in for System.Management.Automation.Runspaces (Mono has no PowerShell remoting): a runspace
// made from a WSManConnectionInfo is a session with the Exchange endpoint stand-in of
// ExchangeEndpoint.cs. Open connects it to the directory with the connection's credential.
namespace System.Management.Automation.Runspaces
{
    public enum AuthenticationMechanism
    {
        Default = 0,
        Kerberos = 1
    }

    public sealed class WSManConnectionInfo
    {
        public WSManConnectionInfo(Uri uri, string shellUri, PSCredential credential)
        {
            ConnectionUri = uri;
            ShellUri = shellUri;
            Credential = credential;
        }

        internal Uri ConnectionUri { get; }
        internal string ShellUri { get; }
        internal PSCredential Credential { get; }

        /// <summary>Kept as given: the stand-in authenticates with a simple bind of the credential.</summary>
        public AuthenticationMechanism AuthenticationMechanism { get; set; }
    }

    public static class RunspaceFactory
    {
        public static Runspace CreateRunspace(WSManConnectionInfo connectionInfo) => new Runspace(connectionInfo);
    }

    public sealed class Runspace : IDisposable
    {
        private readonly WSManConnectionInfo connectionInfo;

        internal Runspace(WSManConnectionInfo connectionInfo) { this.connectionInfo = connectionInfo; }

        /// <summary>The open session; null before Open and after Dispose.</summary>
        internal ExchangeEndpoint Endpoint { get; private set; }

        public void Open() => Endpoint = ExchangeEndpoint.Connect(connectionInfo);

        public void Dispose()
        {
            Endpoint?.Dispose();
            Endpoint = null;
        }
    }
}
