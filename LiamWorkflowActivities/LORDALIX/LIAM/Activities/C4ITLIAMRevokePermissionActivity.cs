/*
 * Removes a user's access of a given type from a data area by passing DataAreaID, UserID,
 * AccessType and Guid.Empty to the base-class revokePermission and waiting synchronously for its
 * boolean result, which becomes Success. Before the call it initializes the base activity if
 * needed, logs the run and fills the inherited extension fields. Exceptions are logged and not
 * rethrown, so Success is left unassigned when one occurs.
 */
using LORDALIX.Logging;
using LORDALIX.MsGraph;
using LiamWorkflowActivities;
using Matrix42.Contracts.Platform.Data;
using Matrix42.Workflows.Contracts;
using System;
using System.Activities;
using System.ComponentModel;
using System.Reflection;

namespace LORDALIX.LIAM.Activities
{

    /// <summary>
    /// This is an Activity for revoking permissions from MS graph
    /// </summary>
    public class C4ITLIAMRevokePermissionActivity : cLIAMM42BaseActivity
    {
        #region arguments
        [Category("Input"), DisplayName("DataArea Id"), RequiredArgument]
        public InArgument<Guid> DataAreaID { get; set; }

        [Category("Input"), DisplayName("User Id"), RequiredArgument]
        public InArgument<Guid> UserID { get; set; }

        [Category("Input"), DisplayName("AccessType"), RequiredArgument]
        public InArgument<int> AccessType { get; set; }

        [Category("Output"), DisplayName("Success")]
        public OutArgument<bool> Success { get; set; }
        #endregion


        protected override void Execute(NativeActivityContext context)
        {

            if (!IsInitialized)
                Initialize(context);

            MethodBase CurrentMethod = MethodBase.GetCurrentMethod();
            cLogManager.LogMethodBegin(CurrentMethod);

            try
            {
                // log the current running activity and input
                cLogManager.LogEntry("Executing activity '" + this.GetType().Name + "':");
                cLogManager.LogEntry("  Local server name: " + System.Environment.MachineName);
                // string.Format writes the Guid in its default hyphenated form; only the data area
                // id is logged, not the user or access type.
                cLogManager.LogEntry("  Activity input string: " + string.Format("{0}", DataAreaID.Get(context)));

                EnsureDataProviders(context);

                // GetResult blocks until the task completes and rethrows its original exception
                // into the catch below; the fourth argument is Guid.Empty on every call from this
                // activity.
                bool success = revokePermission(DataAreaID.Get(context), UserID.Get(context), AccessType.Get(context), Guid.Empty).GetAwaiter().GetResult();
                Success.Set(context, success);
            }

            catch (Exception exc)
            {
                // Swallowed after logging, so a failed revoke still ends the activity normally
                // with Success not set.
                cLogManager.LogException(exc, LogLevels.Error);
            }
            finally
            {
                cLogManager.LogMethodEnd(CurrentMethod);
            }
        }


        /// <summary>
        /// Each extension is fetched only while its field is null, executor first, because the
        /// schema reader and data reader come from it.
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
