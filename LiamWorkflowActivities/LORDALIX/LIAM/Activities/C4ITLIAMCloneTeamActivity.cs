/*
 * Runs a workflow activity that passes its eight inputs to the base-class cloneTeam call, waits
 * for it synchronously and turns the result into two outputs. Execute initializes the base
 * activity if needed, logs the run, and fills the executor, schema reader and data reader fields
 * inherited from the base. It then calls cloneTeam and reports Success as whether any result came
 * back. A targetResourceId in that result that parses as a Guid becomes CreatedTeamId; an
 * unparsable one becomes Guid.Empty with a warning. Exceptions are logged and not rethrown.
 */
using LORDALIX.Logging;
using LORDALIX.MsGraph;
using LiamWorkflowActivities;
using Matrix42.Contracts.Platform.Data;
using Matrix42.Workflows.Contracts;
using System;
using System.Activities;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

namespace LORDALIX.LIAM.Activities
{

    /// <summary>
    /// This is an Activity for cloning a Team for a tenant using ms graph
    /// </summary>
    public class C4ITLIAMCloneTeamActivity : cLIAMM42BaseActivity
    {
        #region arguments
        [Category("Input"), DisplayName("Config Id"), RequiredArgument]
        public InArgument<Guid> ConfigID { get; set; }

        [Category("Input"), DisplayName("Team Id"), RequiredArgument]
        public InArgument<string> TeamId { get; set; }

        [Category("Input"), DisplayName("Name"), RequiredArgument]
        public InArgument<string> Name { get; set; }

        [Category("Input"), DisplayName("Description"), RequiredArgument]
        public InArgument<string> Description { get; set; }

        [Category("Input"), DisplayName("Visibility"), RequiredArgument]
        public InArgument<int> Visibility { get; set; }

        [Category("Input"), DisplayName("Parts to Clone"), RequiredArgument]
        public InArgument<int> PartsToClone { get; set; }

        [Category("Input"), DisplayName("Additional Members"), RequiredArgument]
        public InArgument<string> AdditionalMembers { get; set; }

        [Category("Input"), DisplayName("Additional Owners"), RequiredArgument]
        public InArgument<string> AdditionalOwners { get; set; }

        [Category("Output"), DisplayName("Success")]
        public OutArgument<bool> Success { get; set; }

        [Category("Output"), DisplayName("CreatedTeamId")]
        public OutArgument<Guid> CreatedTeamId { get; set; }
        #endregion

        /// <summary>
        /// Outputs are set only on the normal path; when an exception is thrown, Success and
        /// CreatedTeamId stay unassigned after logging.
        /// </summary>
        protected override void Execute(NativeActivityContext context)
        {
            // Initialize is skipped once IsInitialized is true, so repeated executions of the same
            // instance do not repeat it.
            if (!IsInitialized)
                Initialize(context);

            // The captured method is handed to both the begin and the end log calls, and the
            // finally block guarantees the end entry even when an exception is thrown.
            MethodBase CurrentMethod = MethodBase.GetCurrentMethod();
            cLogManager.LogMethodBegin(CurrentMethod);

            try
            {
                // log the current running activity and input
                cLogManager.LogEntry("Executing activity '" + this.GetType().Name + "':");
                cLogManager.LogEntry("  Local server name: " + System.Environment.MachineName);
                // Only TeamId is echoed here; the name, description and member lists are not
                // logged.
                cLogManager.LogEntry("  Activity input string: " + TeamId.Get(context));

                EnsureDataProviders(context);

                // GetAwaiter().GetResult() blocks this thread until the asynchronous call finishes
                // and rethrows its exception unwrapped, so the catch below sees the original
                // exception type.
                var cloneResult = cloneTeam(
                    ConfigID.Get(context),
                    TeamId.Get(context),
                    Name.Get(context),
                    Description.Get(context),
                    Visibility.Get(context),
                    PartsToClone.Get(context),
                    AdditionalMembers.Get(context),
                    AdditionalOwners.Get(context)
                ).GetAwaiter().GetResult();

                // Success depends only on a non-null result object, so a result without
                // targetResourceId still counts as success while CreatedTeamId is left unset.
                Success.Set(context, cloneResult != null);

                // Try to parse targetResourceId from cloneResult.Result
                if (cloneResult?.Result?.targetResourceId != null)
                {
                    // ToString accepts whatever type targetResourceId holds; for example
                    // "3f2504e0-4f89-11d3-9a0c-0305e82c3301" parses to a Guid, while "team-1" goes
                    // to the else branch.
                    string targetIdStr = cloneResult.Result.targetResourceId.ToString();
                    if (Guid.TryParse(targetIdStr, out Guid parsedGuid))
                    {
                        CreatedTeamId.Set(context, parsedGuid);
                    }
                    else
                    {
                        cLogManager.LogEntry($"targetResourceId '{targetIdStr}' is not a valid Guid.", LogLevels.Warning);
                        // Guid.Empty marks an id that came back but could not be read as a Guid.
                        CreatedTeamId.Set(context, Guid.Empty);
                    }
                }
            }
            catch (Exception exc)
            {
                // Logged at Error level and swallowed, so the workflow continues instead of
                // faulting.
                cLogManager.LogException(exc, LogLevels.Error);
            }
            finally
            {
                cLogManager.LogMethodEnd(CurrentMethod);
            }
        }

        /// <summary>
        /// Each field is fetched only while it is null; the executor has to be resolved first
        /// because the schema reader and data reader are obtained from it.
        /// </summary>
        private void EnsureDataProviders(NativeActivityContext context)
        {
            // get the base extensions
            if (executor == null) executor = context.GetExtension<IExtensionExecutor>();
            if (schemaReader == null) schemaReader = executor.Get<ISchemaReaderProvider>();
            if (dataProvider == null) dataProvider = executor.Get<IDataReaderProvider>();
        }
    }
}
