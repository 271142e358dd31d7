// Stand-in for Windows PowerShell's System.Management.Automation (Mono has no PowerShell): the types
// and members the Exchange plug-in calls. A PowerShell runs its one command in a remote runspace,
// which is the Exchange endpoint stand-in of ExchangeEndpoint.cs. A command that fails adds an
// ErrorRecord to Streams.Error and sets HadErrors, as a cmdlet's non-terminating error does.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management.Automation.Runspaces;
using System.Net;
using System.Security;
using System.Threading.Tasks;

namespace System.Management.Automation
{
    public sealed class PSCredential
    {
        public PSCredential(string userName, SecureString password)
        {
            UserName = userName;
            Password = password;
        }

        public string UserName { get; }
        public SecureString Password { get; }

        public NetworkCredential GetNetworkCredential() => new NetworkCredential(UserName, Password);
    }

    /// <summary>The command of a PowerShell: a cmdlet name and its parameters in the order given.</summary>
    public sealed class PSCommand
    {
        internal string Name;
        internal readonly List<KeyValuePair<string, object>> Parameters = new List<KeyValuePair<string, object>>();

        public void Clear()
        {
            Name = null;
            Parameters.Clear();
        }
    }

    public sealed class PowerShell : IDisposable
    {
        private Task<PSDataCollection<PSObject>> running;

        private PowerShell() { }

        public static PowerShell Create() => new PowerShell();

        public Runspace Runspace { get; set; }
        public PSCommand Commands { get; } = new PSCommand();
        public PSDataStreams Streams { get; } = new PSDataStreams();

        /// <summary>Whether the last invocation wrote an error.</summary>
        public bool HadErrors { get; private set; }

        /// <summary>Only one command at a time: the callers clear Commands before the next one.</summary>
        public PowerShell AddCommand(string cmdlet)
        {
            if (Commands.Name != null)
                throw new NotSupportedException("This stand-in runs one command, not pipelines: clear Commands first.");
            Commands.Name = cmdlet;
            return this;
        }

        public PowerShell AddParameter(string parameterName, object value)
        {
            if (Commands.Name == null)
                throw new InvalidOperationException("A parameter needs a command.");
            Commands.Parameters.Add(new KeyValuePair<string, object>(parameterName, value));
            return this;
        }

        public Collection<PSObject> Invoke() => Run();

        public IAsyncResult BeginInvoke() => running = Task.Run(() => Run());

        public PSDataCollection<PSObject> EndInvoke(IAsyncResult asyncResult) =>
            ((Task<PSDataCollection<PSObject>>)asyncResult).GetAwaiter().GetResult();

        /// <summary>A stand-in command is one short directory step that is not interrupted: Stop waits for it to end.</summary>
        public void Stop()
        {
            try { running?.Wait(); }
            catch (AggregateException) { }
        }

        public void Dispose() { }

        private PSDataCollection<PSObject> Run()
        {
            if (Runspace?.Endpoint == null)
                throw new InvalidOperationException("The PowerShell has no opened runspace.");
            var output = new PSDataCollection<PSObject>();
            HadErrors = false;
            try
            {
                Runspace.Endpoint.Run(Commands.Name, Commands.Parameters, output);
            }
            catch (Exception e)
            {
                Streams.Error.Add(new ErrorRecord(e));
                HadErrors = true;
            }
            return output;
        }
    }

    public sealed class PSDataStreams
    {
        public PSDataCollection<ErrorRecord> Error { get; } = new PSDataCollection<ErrorRecord>();
    }

    public class PSDataCollection<T> : Collection<T> { }

    public class ErrorRecord
    {
        internal ErrorRecord(Exception exception) { Exception = exception; }

        public Exception Exception { get; }

        public override string ToString() => Exception.Message;
    }

    /// <summary>A property bag: what a remote command returns, and what callers build themselves.</summary>
    public class PSObject
    {
        public PSMemberInfoCollection<PSPropertyInfo> Properties { get; } = new PSMemberInfoCollection<PSPropertyInfo>();

        /// <summary>A bag of note properties has no other object under it.</summary>
        public object BaseObject => this;
    }

    /// <summary>Members by name, the name compared without case as in PowerShell; a missing name gives null.</summary>
    public class PSMemberInfoCollection<T> where T : PSPropertyInfo
    {
        private readonly List<T> members = new List<T>();

        public T this[string name] => members.FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase));

        public void Add(T member) => members.Add(member);
    }

    public abstract class PSPropertyInfo
    {
        public string Name { get; protected set; }
        public abstract object Value { get; set; }
    }

    public class PSNoteProperty : PSPropertyInfo
    {
        public PSNoteProperty(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public override object Value { get; set; }
    }
}
