/*
 * Creates an Exchange distribution group through the provider bound to ConfigID and publishes the
 * outcome as workflow outputs. Execute initializes the base activity, fills the inherited
 * extension fields and clears both error outputs. It then looks up the provider entry with
 * getDataProvider. Only an entry holding a cLiamProviderExchange leads to
 * CreateDistributionGroupWithOwnershipGroups on its exchangeManager. That call's out codes go
 * straight to ErrorCode and ErrorMessage, and a non-null tuple fills Success, ObjectGuid and
 * CreatedGroups. A missing or non-Exchange provider, and any thrown exception, each end with
 * Success false and a fixed error code from this activity.
 */
using LORDALIX.Logging;
using LiamWorkflowActivities;
using Matrix42.Contracts.Platform.Data;
using Matrix42.Workflows.Contracts;
using System;
using System.Activities;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;

namespace LORDALIX.LIAM.Activities
{
    /// <summary>
    /// This activity creates a Exchange distribution group and returns group data.
    /// </summary>
    public class C4ITLIAMCreateDistributionGroupActivity : cLIAMM42BaseActivity
    {
        #region arguments
        [Category("Input"), DisplayName("Config Id"), RequiredArgument]
        public InArgument<Guid> ConfigID { get; set; }

        [Category("Input"), DisplayName("Name"), RequiredArgument]
        public InArgument<string> Name { get; set; }

        [Category("Input"), DisplayName("Alias"), RequiredArgument]
        public InArgument<string> Alias { get; set; }

        [Category("Input"), DisplayName("Distribution List Display Name")]
        public InArgument<string> DistributionListDisplayName { get; set; }

        [Category("Input"), DisplayName("Primary SMTP Address")]
        public InArgument<string> PrimarySmtpAddress { get; set; }

        [Category("Output"), DisplayName("Success")]
        public OutArgument<bool> Success { get; set; }

        [Category("Output"), DisplayName("Object GUID")]
        public OutArgument<Guid> ObjectGuid { get; set; }

        /// <summary>
        /// Each entry is a four-string tuple passed through unchanged from Item2 of the manager's
        /// result; it may be null.
        /// </summary>
        [Category("Output"), DisplayName("Created Groups")]
        public OutArgument<List<Tuple<string, string, string, string>>> CreatedGroups { get; set; }

        /// <summary>
        /// Holds either the manager's out value or one of the activity's own codes,
        /// WF_PROVIDER_INVALID or WF_ACTIVITY_EXCEPTION.
        /// </summary>
        [Category("Output"), DisplayName("Error Code")]
        public OutArgument<string> ErrorCode { get; set; }

        [Category("Output"), DisplayName("Error Message")]
        public OutArgument<string> ErrorMessage { get; set; }
        #endregion

        /// <summary>
        /// Success is assigned on every path that reaches the try body, whereas ObjectGuid and
        /// CreatedGroups are assigned only when the manager returns a result.
        /// </summary>
        protected override void Execute(NativeActivityContext context)
        {
            if (!IsInitialized)
                Initialize(context);

            MethodBase CurrentMethod = MethodBase.GetCurrentMethod();
            cLogManager.LogMethodBegin(CurrentMethod);

            try
            {
                cLogManager.LogEntry("Executing activity '" + this.GetType().Name + "'");
                EnsureDataProviders(context);
                // Both error outputs start as empty strings; the manager call, the
                // invalid-provider branch and the catch block each overwrite them afterwards.
                ErrorCode.Set(context, string.Empty);
                ErrorMessage.Set(context, string.Empty);
                // The cache entry of the provider looked up by ConfigID, not the platform data reader.
                var providerEntry = getDataProvider(ConfigID.Get(context));
                // The type pattern both tests and binds exchangeProvider; a null entry or an entry
                // holding any other provider type falls through to the WF_PROVIDER_INVALID branch.
                if (providerEntry != null && providerEntry.Provider is cLiamProviderExchange exchangeProvider)
                {
                    string resultErrorCode;
                    string resultErrorMessage;
                    // A null return means failure, and the reason is carried only in the two out
                    // values.
                    var result = exchangeProvider.exchangeManager.CreateDistributionGroupWithOwnershipGroups(
                        Name.Get(context),
                        Alias.Get(context),
                        DistributionListDisplayName.Get(context),
                        PrimarySmtpAddress.Get(context),
                        out resultErrorCode,
                        out resultErrorMessage
                    );
                    // Copied before the result is checked, so the manager's code and message reach
                    // the workflow on success and failure alike.
                    ErrorCode.Set(context, resultErrorCode);
                    ErrorMessage.Set(context, resultErrorMessage);

                    if (result != null)
                    {
                        Success.Set(context, true);
                        ObjectGuid.Set(context, result.Item1);
                        CreatedGroups.Set(context, result.Item2);
                        // When Item2 is null the log shows a count of 0, while CreatedGroups
                        // receives null.
                        cLogManager.LogEntry($"Distribution group creation succeeded. ObjectGuid='{result.Item1}', CreatedGroups='{result.Item2?.Count ?? 0}'");
                    }
                    else
                    {
                        // ObjectGuid and CreatedGroups are not assigned on this path.
                        Success.Set(context, false);
                        cLogManager.LogEntry($"Distribution group creation failed [{resultErrorCode}] {resultErrorMessage}", LogLevels.Error);
                    }
                }
                else
                {
                    Success.Set(context, false);
                    // The config id appears in both the output message and the log line, so either
                    // one identifies which configuration was resolved.
                    ErrorCode.Set(context, "WF_PROVIDER_INVALID");
                    ErrorMessage.Set(context, $"Provider is not a cLiamProviderExchange for config '{ConfigID.Get(context)}'.");
                    cLogManager.LogEntry($"Distribution group creation failed [WF_PROVIDER_INVALID] Provider is not a cLiamProviderExchange for config '{ConfigID.Get(context)}'.", LogLevels.Error);
                }
            }
            catch (Exception exc)
            {
                // Exceptions from the lookup or from the manager call are logged and become
                // Success false, with the exception's message as ErrorMessage and no rethrow.
                cLogManager.LogException(exc, LogLevels.Error);
                Success.Set(context, false);
                ErrorCode.Set(context, "WF_ACTIVITY_EXCEPTION");
                ErrorMessage.Set(context, exc.Message);
            }
            finally
            {
                cLogManager.LogMethodEnd(CurrentMethod);
            }
        }

        /// <summary>
        /// Fetches each extension only while its field is null; the executor comes first because
        /// the other two are resolved through it.
        /// </summary>
        private void EnsureDataProviders(NativeActivityContext context)
        {
            if (executor == null) executor = context.GetExtension<IExtensionExecutor>();
            if (schemaReader == null) schemaReader = executor.Get<ISchemaReaderProvider>();
            if (dataProvider == null) dataProvider = executor.Get<IDataReaderProvider>();
        }
    }
}
