// Stand-in for the Matrix42 workflow contracts and workflow designer types that the LIAM workflow
// activities and their designer metadata use. The designer's dialogs are not rebuilt.
using System;
using System.Activities;
using System.Activities.Presentation.Metadata;
using System.Activities.Presentation.PropertyEditing;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Matrix42.Workflows.Contracts
{
    /// <summary>The engine's extension that hands platform services to activities.</summary>
    public interface IExtensionExecutor
    {
        T Get<T>();
    }
}

namespace Matrix42.Contracts.Platform.Data
{
    public interface ISchemaReaderProvider { }

    public interface IDataReaderProvider
    {
        /// <summary>Rows of a fragment class: the given columns (relation paths and "as" aliases allowed), filtered by an ASQL where clause.</summary>
        DataRow[] GetDataList(string fragmentName, string columns, string where);

        /// <summary>One column of the fragment with the given id; default(T) when there is none.</summary>
        T GetFragmentValue<T>(string fragmentName, Guid id, string column);
    }
}

namespace Matrix42.Contracts.Platform.General
{
    /// <summary>A secret handed to an activity (the password of a provider account).</summary>
    public class SecureData
    {
        public string Value { get; set; }
    }
}

namespace Matrix42.Common
{
    public static class AsqlHelper
    {
        /// <summary>"column IN ('v1', 'v2')", each value quoted as an ASQL string.</summary>
        public static string BuildInCondition<T>(string column, IEnumerable<T> values) =>
            column + " IN (" + string.Join(", ", values.Select(v => "'" + Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture).Replace("'", "''") + "'")) + ")";
    }
}

namespace Matrix42.Workflows.Activities.Design
{
    /// <summary>The designer's dialog that binds an argument to a workflow variable.</summary>
    public class VariablesEditor : DialogPropertyValueEditor { }
}

namespace Matrix42.Workflows.Activities.Design.ArgumentEditor.EditorArguments
{
    /// <summary>Tells the variables editor which binding direction the argument has (the flag is passed on to the designer).</summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Class, AllowMultiple = true)]
    public sealed class VariablesEditorArgumentsAttribute : Attribute
    {
        public VariablesEditorArgumentsAttribute(bool flag, ArgumentDirection direction)
        {
            Flag = flag;
            Direction = direction;
        }

        public bool Flag { get; }
        public ArgumentDirection Direction { get; }
    }
}

namespace Matrix42.Workflows.Activities.Design.Metadata
{
    /// <summary>Designer metadata of one activity type; the designer calls RegisterMetadata with its attribute table builder.</summary>
    public abstract class ActivityMetadata<T> where T : Activity
    {
        protected Type Activity => typeof(T);

        public abstract void RegisterMetadata(AttributeTableBuilder builder);
    }
}
