// Example host for the LIAM workflow activities: does the Matrix42 workflow engine's part and no
// more. It loads the platform's data file, runs C4ITLIAMInitializeProviderActivity for the given
// provider configuration (which logs the provider on and caches it), then the given activity with
// its inputs, and prints each activity's outputs.
//
//   WorkflowHost.exe <data file> <config id> <password> [<activity> [<argument>=<value> ...]]
using System;
using System.Activities;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using LORDALIX.LIAM.Activities;
using Matrix42.Contracts.Platform.General;
using Matrix42.StandIn;

namespace WorkflowHost
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: WorkflowHost.exe <data file> <config id> <password> [<activity> [<argument>=<value> ...]]");
                return 2;
            }
            DataStore.Load(args[0]);

            var init = Run(new C4ITLIAMInitializeProviderActivity(), new Dictionary<string, object>
            {
                ["ConfigID"] = Guid.Parse(args[1]),
                ["Password"] = new SecureData { Value = args[2] }
            });
            if (args.Length < 4) return (bool)init["Success"] ? 0 : 1;

            Type type = typeof(C4ITLIAMInitializeProviderActivity).Assembly.GetTypes().FirstOrDefault(t => t.Name == args[3] && typeof(Activity).IsAssignableFrom(t));
            if (type == null)
            {
                Console.Error.WriteLine($"Unknown activity '{args[3]}'.");
                return 2;
            }
            var activity = (Activity)Activator.CreateInstance(type);
            var inputs = new Dictionary<string, object>();
            foreach (string arg in args.Skip(4))
            {
                string[] pair = arg.Split(new[] { '=' }, 2);
                Type argType = type.GetProperty(pair[0])?.PropertyType.GetGenericArguments()[0];
                if (argType == null || pair.Length < 2)
                {
                    Console.Error.WriteLine($"'{type.Name}' has no argument '{pair[0]}', or no value is given.");
                    return 2;
                }
                inputs[pair[0]] = argType == typeof(IEnumerable<string>) ? pair[1].Split(',')
                    : TypeDescriptor.GetConverter(argType).ConvertFromInvariantString(pair[1]);
            }
            Run(activity, inputs);
            return 0;
        }

        /// <summary>Runs one activity as the engine does, with the platform's extension executor, and prints its outputs.</summary>
        private static IDictionary<string, object> Run(Activity activity, IDictionary<string, object> inputs)
        {
            var outputs = WorkflowInvoker.Invoke(activity, inputs, new object[] { new ExtensionExecutor() });
            Console.WriteLine(activity.GetType().Name + ":");
            foreach (var output in outputs)
                Console.WriteLine($"  {output.Key} = {Show(output.Value)}");
            return outputs;
        }

        private static string Show(object value) =>
            value == null ? "(null)"
            : value is System.Json.JsonValue json ? json.ToString()
            : value is IEnumerable items && !(value is string) ? "[" + string.Join(", ", items.Cast<object>().Select(Show)) + "]"
            : value.ToString();
    }
}
