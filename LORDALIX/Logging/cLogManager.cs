using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace LORDALIX.Logging
{
	/// <summary>
	/// Static logging facade. Every call goes to DefaultLogger, which is never null: until a file
	/// logger is created, entries go to the trace listeners.
	/// </summary>
	public static class cLogManager
	{
		public static cLogger DefaultLogger { get; internal set; } = new cLogger();

		public static void LogEntry(string Text, LogLevels Level = LogLevels.Info) => DefaultLogger.LogEntry(Level, Text);

		public static void LogException(Exception E, LogLevels Level = LogLevels.Error, string Text = null)
		{
			if (Text != null) DefaultLogger.LogEntry(Level, Text);
			DefaultLogger.LogException(E, Level);
		}

		public static void LogMethodBegin(MethodBase Method) => DefaultLogger.LogMethodBegin(Method);

		public static void LogMethodEnd(MethodBase Method) => DefaultLogger.LogMethodEnd(Method);

		/// <summary>
		/// Replaces every character that a file name may not hold with the given one.
		/// </summary>
		public static string BuildFileName(string Name, char Replacement)
		{
			char[] invalid = Path.GetInvalidFileNameChars().Concat(new[] { '\\', '/', ':', '*', '?', '"', '<', '>', '|' }).ToArray();
			return new string(Name.Select(c => invalid.Contains(c) ? Replacement : c).ToArray());
		}
	}

	/// <summary>
	/// The logger behind cLogManager: writes entries of MinLevel and above to the trace listeners.
	/// </summary>
	public class cLogger
	{
		public LogLevels MinLevel { get; set; } = LogLevels.Info;

		public bool IsDebug => MinLevel <= LogLevels.Debug;

		public void LogEntry(LogLevels Level, string Text)
		{
			if (Level < MinLevel) return;
			Write($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{Level}] {Text}");
		}

		public void LogException(Exception E, LogLevels Level = LogLevels.Error)
		{
			for (Exception inner = E; inner != null; inner = inner.InnerException)
				LogEntry(Level, $"Exception {inner.GetType().FullName}: {inner.Message}{Environment.NewLine}{inner.StackTrace}");
		}

		public void LogMethodBegin(MethodBase Method) => LogEntry(LogLevels.Debug, "Begin: " + Method?.DeclaringType?.FullName + "." + Method?.Name);

		public void LogMethodEnd(MethodBase Method) => LogEntry(LogLevels.Debug, "End: " + Method?.DeclaringType?.FullName + "." + Method?.Name);

		public void LogAssemblyInfo(Assembly Assembly, LogLevels Level)
		{
			AssemblyName name = Assembly.GetName();
			LogEntry(Level, $"Assembly {name.Name}, version {name.Version}, location {Assembly.Location}");
		}

		protected virtual void Write(string Line) => System.Diagnostics.Trace.WriteLine(Line);
	}

	/// <summary>
	/// Logger that appends its entries to one file. Every CreateInstance makes the new logger the
	/// default one.
	/// </summary>
	public class cLogManagerFile : cLogger
	{
		private readonly object writeLock = new object();

		public string FileName { get; private set; }

		/// <summary>
		/// Path is a log file, or a folder that gets a file named after the assembly (the entry
		/// assembly when none is given).
		/// </summary>
		public static cLogManagerFile CreateInstance(string Path, Assembly Assembly = null)
		{
			string FileName = Path;
			if (string.IsNullOrEmpty(System.IO.Path.GetExtension(Path)) || Directory.Exists(Path))
				FileName = System.IO.Path.Combine(Path, DefaultAssembly(Assembly).GetName().Name + ".log");
			Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(FileName)));
			cLogManagerFile logger = new cLogManagerFile { FileName = FileName };
			cLogManager.DefaultLogger = logger;
			return logger;
		}

		/// <summary>
		/// Logs into the default log folder of the given assembly, in the machine-wide data folder
		/// when Common is set.
		/// </summary>
		public static cLogManagerFile CreateInstance(bool Common, Assembly Assembly)
		{
			return CreateInstance(GetDefaultPath(Common, null, DefaultAssembly(Assembly).GetName().Name, "logs"), Assembly);
		}

		/// <summary>
		/// The application data folder (machine-wide when Common is set), then the company and
		/// product folders (by default those of the entry assembly), then the sub folder.
		/// </summary>
		public static string GetDefaultPath(bool Common, string Company, string Product, string SubFolder)
		{
			Assembly assembly = DefaultAssembly(null);
			string root = Environment.GetFolderPath(Common ? Environment.SpecialFolder.CommonApplicationData : Environment.SpecialFolder.LocalApplicationData);
			Company = Company ?? assembly.GetCustomAttribute<AssemblyCompanyAttribute>()?.Company;
			if (string.IsNullOrEmpty(Company)) Company = "LORDALIX";
			Product = Product ?? assembly.GetName().Name;
			return Path.Combine(root, Company, Product, SubFolder ?? "");
		}

		private static Assembly DefaultAssembly(Assembly Assembly) => Assembly ?? Assembly.GetEntryAssembly() ?? typeof(cLogManagerFile).Assembly;

		protected override void Write(string Line)
		{
			lock (writeLock)
				File.AppendAllText(FileName, Line + Environment.NewLine);
		}
	}
}
