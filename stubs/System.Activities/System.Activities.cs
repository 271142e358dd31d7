// Stand-in for Windows Workflow Foundation 4 (System.Activities), which Mono lacks: only the
// types and members the LIAM workflow activities and their designer metadata use, plus
// WorkflowInvoker.Invoke, which does the workflow engine's part for one activity.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace System.Activities
{
    public enum ArgumentDirection { In, Out, InOut }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class RequiredArgumentAttribute : Attribute { }

    /// <summary>An activity argument; the values live in the context of the running activity.</summary>
    public abstract class Argument
    {
        /// <summary>What the argument is bound to; null while unbound. WorkflowInvoker binds an input as a constant.</summary>
        public object Expression { get; internal set; }

        internal abstract Type ArgumentType { get; }
    }

    internal sealed class Constant
    {
        internal readonly object Value;
        internal Constant(object value) => Value = value;
    }

    public sealed class InArgument<T> : Argument
    {
        internal override Type ArgumentType => typeof(T);

        /// <summary>The value bound to the argument; default(T) when it is unbound.</summary>
        public T Get(NativeActivityContext context) => context.Values.TryGetValue(this, out object v) && v != null ? (T)v : default(T);
    }

    public sealed class OutArgument<T> : Argument
    {
        internal override Type ArgumentType => typeof(T);

        public void Set(NativeActivityContext context, T value) => context.Values[this] = value;
    }

    public abstract class Activity
    {
        internal abstract void Run(NativeActivityContext context);
    }

    public abstract class NativeActivity : Activity
    {
        protected abstract void Execute(NativeActivityContext context);

        internal sealed override void Run(NativeActivityContext context) => Execute(context);
    }

    public sealed class NativeActivityContext
    {
        private readonly object[] extensions;
        internal readonly Dictionary<Argument, object> Values = new Dictionary<Argument, object>();

        internal NativeActivityContext(IEnumerable<object> extensions) => this.extensions = (extensions ?? Enumerable.Empty<object>()).ToArray();

        /// <summary>The first extension of the run that is a T, or null.</summary>
        public T GetExtension<T>() where T : class => extensions.OfType<T>().FirstOrDefault();
    }

    public static class WorkflowInvoker
    {
        /// <summary>
        /// Runs one activity as the engine does: binds each input to the argument property of the
        /// same name, gives every unbound argument an empty one, runs Execute with a context that
        /// serves the extensions, and returns every out argument's value by property name.
        /// </summary>
        public static IDictionary<string, object> Invoke(Activity activity, IDictionary<string, object> inputs, IEnumerable<object> extensions)
        {
            var context = new NativeActivityContext(extensions);
            var args = activity.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => typeof(Argument).IsAssignableFrom(p.PropertyType) && p.CanWrite && p.GetIndexParameters().Length == 0)
                .ToDictionary(p => p.Name);
            inputs = inputs ?? new Dictionary<string, object>();
            foreach (var input in inputs)
                if (!args.TryGetValue(input.Key, out PropertyInfo p) || p.PropertyType.GetGenericTypeDefinition() != typeof(InArgument<>))
                    throw new ArgumentException($"'{activity.GetType().Name}' has no input argument '{input.Key}'.", nameof(inputs));

            foreach (PropertyInfo p in args.Values)
            {
                var arg = (Argument)p.GetValue(activity);
                if (arg == null) { arg = (Argument)Activator.CreateInstance(p.PropertyType); p.SetValue(activity, arg); }
                if (inputs.TryGetValue(p.Name, out object value))
                {
                    if (value == null ? arg.ArgumentType.IsValueType && Nullable.GetUnderlyingType(arg.ArgumentType) == null : !arg.ArgumentType.IsInstanceOfType(value))
                        throw new ArgumentException($"Input '{p.Name}' is not a {arg.ArgumentType.Name}.", nameof(inputs));
                    arg.Expression = new Constant(value);
                }
                if (arg.Expression is Constant c) context.Values[arg] = c.Value;
            }

            activity.Run(context);

            var outputs = new Dictionary<string, object>();
            foreach (PropertyInfo p in args.Values.Where(p => p.PropertyType.GetGenericTypeDefinition() == typeof(OutArgument<>)))
            {
                var arg = (Argument)p.GetValue(activity);
                outputs[p.Name] = context.Values.TryGetValue(arg, out object v) ? v
                    : arg.ArgumentType.IsValueType ? Activator.CreateInstance(arg.ArgumentType) : null;
            }
            return outputs;
        }
    }
}
