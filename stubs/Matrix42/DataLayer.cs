// Stand-in for the Matrix42 data layer (fragments, objects, schema ids, direct SQL) over one
// in-memory DataSet read from an XML data file; the Matrix42 database (SQL Server) cannot be had.
// Data file: DataSet XML (what DataSet.ReadXml reads), one table per fragment class named as the
// class, one column per attribute or child element, named as the queries name them (relation paths
// such as "NamingConvention.Name" are literal column names). Columns whose every value is a GUID
// become Guid columns. A table "SchemaType" (Name, Classes: comma-separated class names) lists the
// classes of each object type. Fragments are found by ID, else by Expression-ObjectID.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Matrix42.Contracts.Platform.Data;
using Matrix42.StandIn;
using Matrix42.Workflows.Contracts;

namespace Matrix42.StandIn
{
    /// <summary>The platform's data: one DataSet, loaded by the host from the XML data file.</summary>
    public static class DataStore
    {
        private static readonly Dictionary<Guid, string> names = new Dictionary<Guid, string>();

        public static DataSet Data { get; private set; } = new DataSet();

        public static void Load(string path)
        {
            var data = new DataSet();
            data.ReadXml(path);
            foreach (DataTable table in data.Tables)
                foreach (DataColumn column in table.Columns.Cast<DataColumn>().ToList())
                    if (column.DataType == typeof(string) && IsGuidColumn(table, column)) ToGuidColumn(table, column);
            Data = data;
        }

        private static bool IsGuidColumn(DataTable table, DataColumn column)
        {
            var values = table.Rows.Cast<DataRow>().Select(r => r[column]).Where(v => v != DBNull.Value).ToList();
            return values.Count > 0 && values.All(v => Guid.TryParseExact((string)v, "D", out _));
        }

        private static void ToGuidColumn(DataTable table, DataColumn column)
        {
            var typed = new DataColumn(column.ColumnName + "\u0001", typeof(Guid)) { ColumnMapping = column.ColumnMapping };
            table.Columns.Add(typed);
            foreach (DataRow row in table.Rows)
                row[typed] = row[column] == DBNull.Value ? DBNull.Value : (object)Guid.Parse((string)row[column]);
            int ordinal = column.Ordinal;
            table.Columns.Remove(column);
            typed.ColumnName = column.ColumnName;
            typed.SetOrdinal(ordinal);
        }

        /// <summary>Schema id of a class or type: computed from its name, so every run agrees.</summary>
        internal static Guid IdOf(string kind, string name)
        {
            using (var md5 = MD5.Create())
            {
                var id = new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(kind + ":" + name)));
                lock (names) names[id] = name;
                return id;
            }
        }

        internal static string NameOf(Guid id)
        {
            lock (names)
                return names.TryGetValue(id, out string name) ? name : throw new ArgumentException($"Unknown schema id {id}.");
        }

        internal static Guid AsGuid(object value) =>
            value is Guid g ? g : Guid.TryParse(value as string, out g) ? g : Guid.Empty;

        /// <summary>The fragment with this ID, else the one with this Expression-ObjectID; null when there is none.</summary>
        internal static DataRow FindFragment(string className, Guid id)
        {
            DataTable table = Data.Tables[className];
            if (table == null) return null;
            foreach (string key in new[] { "ID", "Expression-ObjectID" })
                if (table.Columns.Contains(key))
                {
                    DataRow row = table.Rows.Cast<DataRow>().FirstOrDefault(r => AsGuid(r[key]) == id);
                    if (row != null) return row;
                }
            return null;
        }

        /// <summary>Rows of a class filtered by an ASQL where clause, with the given columns.</summary>
        internal static DataTable Query(string className, string columns, string where)
        {
            DataTable table = Data.Tables[className];
            if (table != null && !string.IsNullOrWhiteSpace(where)) AddMissingColumns(table, where);
            IEnumerable<DataRow> rows = table == null ? Enumerable.Empty<DataRow>()
                : string.IsNullOrWhiteSpace(where) ? table.Rows.Cast<DataRow>() : table.Select(ToDataTableFilter(where));
            return Project(className, table, columns, rows);
        }

        /// <summary>Adds the columns an expression names that the data file left out, as empty ones.</summary>
        internal static void AddMissingColumns(DataTable table, string expression)
        {
            string code = Regex.Replace(expression, "'(?:[^']|'')*'", "''");
            foreach (Match m in Regex.Matches(code, @"\[([^\]]+)\]|(?<![\w.\]])([A-Za-z_][\w.]*)"))
            {
                string name = m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value;
                if (!m.Groups[1].Success && Regex.IsMatch(name, "^(and|or|not|in|is|null|like|true|false|convert)$", RegexOptions.IgnoreCase)) continue;
                if (!table.Columns.Contains(name)) table.Columns.Add(name);
            }
        }

        /// <summary>ASQL to a DataTable filter: IN compares as text (a Guid column cannot be compared with string literals otherwise).</summary>
        internal static string ToDataTableFilter(string where) =>
            Regex.Replace(where, @"(\[[^\]]+\]|[\w.]+)\s+IN\s*\(", "Convert($1, 'System.String') IN (", RegexOptions.IgnoreCase);

        /// <summary>
        /// A new table named as the class holding the given rows, with the given columns ("a, b.c as d";
        /// null for all). A column the data file does not hold is empty.
        /// </summary>
        internal static DataTable Project(string className, DataTable source, string columns, IEnumerable<DataRow> rows)
        {
            var result = new DataTable(className);
            var specs = columns == null
                ? (source?.Columns.Cast<DataColumn>().Select(c => (Source: c.ColumnName, Alias: c.ColumnName)).ToList() ?? new List<(string, string)>())
                : columns.Split(',').Select(c => Regex.Match(c.Trim(), @"^(.+?)(?:\s+as\s+(\S+))?$", RegexOptions.IgnoreCase))
                    .Select(m => (Source: m.Groups[1].Value.Trim('[', ']'), Alias: m.Groups[2].Success ? m.Groups[2].Value : m.Groups[1].Value.Trim('[', ']'))).ToList();
            foreach (var spec in specs)
                result.Columns.Add(spec.Alias, source != null && source.Columns.Contains(spec.Source) ? source.Columns[spec.Source].DataType : typeof(string));
            foreach (DataRow row in rows)
                result.Rows.Add(specs.Select(s => row.Table.Columns.Contains(s.Source) ? row[s.Source] : DBNull.Value).ToArray());
            return result;
        }
    }

    /// <summary>The engine's extension executor: serves the data reader and the schema reader over the DataStore.</summary>
    public class ExtensionExecutor : IExtensionExecutor
    {
        private readonly object[] services = { new DataReaderProvider(), new SchemaReaderProvider() };

        public T Get<T>() => services.OfType<T>().FirstOrDefault();
    }

    internal sealed class SchemaReaderProvider : ISchemaReaderProvider { }

    internal sealed class DataReaderProvider : IDataReaderProvider
    {
        public DataRow[] GetDataList(string fragmentName, string columns, string where) =>
            DataStore.Query(fragmentName, columns, where).Rows.Cast<DataRow>().ToArray();

        public T GetFragmentValue<T>(string fragmentName, Guid id, string column)
        {
            DataRow row = DataStore.FindFragment(fragmentName, id);
            object value = row != null && row.Table.Columns.Contains(column) ? row[column] : DBNull.Value;
            if (value == DBNull.Value) return default(T);
            if (value is T typed) return typed;
            if (typeof(T) == typeof(Guid)) return (T)(object)Guid.Parse(value.ToString());
            return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }
    }
}

namespace update4u.SPS.DataLayer
{
    public static class SPSDataEngineSchemaReader
    {
        public static Guid ClassGetIDFromName(string className) => DataStore.IdOf("class", className);

        public static Guid TypeGetIDFromName(string typeName) => DataStore.IdOf("type", typeName);
    }

    public class FragmentRequestBase
    {
        /// <summary>Rows of the class: the given columns, filtered by an ASQL where clause.</summary>
        public static DataTable SimpleLoad(Guid classId, string columns, string where) =>
            DataStore.Query(DataStore.NameOf(classId), columns, where);
    }

    public class FragmentRequest : FragmentRequestBase
    {
        public static SPSFragment GetSPSFragment(Guid classId, Guid fragmentId) => GetSPSFragment(classId, fragmentId, null);

        /// <summary>The fragment with the given id (null when there is none), with the given columns (null for all).</summary>
        public static SPSFragment GetSPSFragment(Guid classId, Guid fragmentId, string columns)
        {
            string className = DataStore.NameOf(classId);
            DataRow row = DataStore.FindFragment(className, fragmentId);
            if (row == null) return null;
            return new SPSFragment(DataStore.AsGuid(row.Table.Columns.Contains("Expression-ObjectID") ? row["Expression-ObjectID"] : null),
                DataStore.Project(className, row.Table, columns, new[] { row }));
        }
    }

    public class SPSFragment
    {
        internal SPSFragment(Guid objectId, DataTable table)
        {
            ObjectID = objectId;
            FragmentTable = table;
        }

        public Guid ObjectID { get; }
        public DataTable FragmentTable { get; }
        public object this[string column] => FragmentTable.Rows[0][column];
    }

    public static class ObjectRequest
    {
        /// <summary>
        /// The object of the given type (its classes as listed in the SchemaType table): one table per
        /// class with the object's rows; null when the type is unknown or none of its classes holds the object.
        /// </summary>
        public static SPSObject GetSPSObject(Guid typeId, Guid objectId)
        {
            string typeName = DataStore.NameOf(typeId);
            DataRow type = DataStore.Data.Tables["SchemaType"]?.Rows.Cast<DataRow>().FirstOrDefault(r => string.Equals(r["Name"] as string, typeName, StringComparison.OrdinalIgnoreCase));
            if (type == null) return null;
            var classes = new DataSet();
            foreach (string className in ((string)type["Classes"]).Split(',').Select(c => c.Trim()))
            {
                DataTable table = DataStore.Data.Tables[className];
                var rows = table == null || !table.Columns.Contains("Expression-ObjectID") ? Enumerable.Empty<DataRow>()
                    : table.Rows.Cast<DataRow>().Where(r => DataStore.AsGuid(r["Expression-ObjectID"]) == objectId);
                classes.Tables.Add(DataStore.Project(className, table, null, rows));
            }
            return classes.Tables.Cast<DataTable>().Any(t => t.Rows.Count > 0) ? new SPSObject(classes.Tables) : null;
        }
    }

    public class SPSObject
    {
        internal SPSObject(DataTableCollection classTable) => ClassTable = classTable;

        /// <summary>The object's rows per class name; null for a class that is not part of its type.</summary>
        public DataTableCollection ClassTable { get; }
    }
}

namespace update4u.SPS.DataLayer.Transaction
{
    /// <summary>A data layer transaction. The stand-in's data layer is only read, so there is nothing to commit or roll back.</summary>
    public sealed class SPSTransactionScope : IDisposable
    {
        public void Complete() { }

        public void Dispose() { }
    }
}

namespace update4u.SPS.DataLayer.Command
{
    public static class DirectDbCommand
    {
        /// <summary>
        /// Answers "SELECT items FROM table ... WHERE condition" from the data file's table of that
        /// name, which holds the joined rows with one column per "alias.Column" the query reads: the
        /// select items (with "as" names) are evaluated as column expressions, the condition with the
        /// command's parameters as a filter. The joins are what the table already holds.
        /// </summary>
        public static IDataReader ExecuteReader(SqlCommand command)
        {
            string sql = Regex.Replace(command.CommandText, @"--[^\r\n]*", "");
            Match m = Regex.Match(sql, @"^\s*select\s+(?<items>.+?)\s+from\s+(?<table>\w+).*?\bwhere\b(?<where>.*)$", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            if (!m.Success) throw new NotSupportedException("Only SELECT ... FROM ... WHERE ... is answered here.");

            DataTable source = DataStore.Data.Tables[m.Groups["table"].Value] ?? throw new InvalidOperationException($"The data file has no table {m.Groups["table"].Value}.");
            string where = Regex.Replace(Paths(m.Groups["where"].Value), @"@\w+", p => Literal(command.Parameters[p.Value].Value));
            var items = Regex.Split(m.Groups["items"].Value, ",(?=(?:[^']*'[^']*')*[^']*$)").Select(i => Regex.Match(i.Trim(), @"^(.+?)(?:\s+as\s+(\w+))?$", RegexOptions.Singleline | RegexOptions.IgnoreCase))
                .Select(i => (Expression: Paths(i.Groups[1].Value), Name: i.Groups[2].Success ? i.Groups[2].Value : Regex.Match(i.Groups[1].Value, @"(\w+)\]?\s*$").Groups[1].Value)).ToList();

            foreach (string expression in items.Select(i => i.Expression).Append(where)) DataStore.AddMissingColumns(source, expression);

            DataTable work = source.Clone();
            foreach (DataRow row in source.Select(DataStore.ToDataTableFilter(where))) work.ImportRow(row);
            var result = new DataTable(source.TableName);
            for (int i = 0; i < items.Count; i++)
            {
                Match single = Regex.Match(items[i].Expression, @"^\[([^\]]+)\]$");
                Type type = single.Success ? source.Columns[single.Groups[1].Value].DataType : typeof(string);
                work.Columns.Add("\u0001" + i, type, items[i].Expression);
                result.Columns.Add(items[i].Name, type);
            }
            foreach (DataRow row in work.Rows)
                result.Rows.Add(items.Select((_, i) => row["\u0001" + i]).ToArray());
            return result.CreateDataReader();
        }

        /// <summary>SQL column paths (b.Col, da.[Col]) as bracketed DataTable column names ([b.Col], [da.Col]).</summary>
        private static string Paths(string sql) =>
            Regex.Replace(sql, @"\b([A-Za-z_]\w*)\.(?:\[([^\]]+)\]|(\w+))", p => "[" + p.Groups[1].Value + "." + (p.Groups[2].Success ? p.Groups[2].Value : p.Groups[3].Value) + "]");

        private static string Literal(object value) =>
            value == null || value == DBNull.Value ? "NULL"
            : value is string || value is Guid || value is DateTime ? "'" + Convert.ToString(value, CultureInfo.InvariantCulture).Replace("'", "''") + "'"
            : Convert.ToString(value, CultureInfo.InvariantCulture);
    }
}
