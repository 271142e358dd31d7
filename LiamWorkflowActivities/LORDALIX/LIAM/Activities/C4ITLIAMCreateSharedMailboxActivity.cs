/*
 * Creates an Exchange shared mailbox with the Exchange provider configured under ConfigID and
 * reports the result through workflow outputs. After initializing the base activity and filling
 * the inherited extension fields, Execute resets both error outputs to empty strings. It then
 * resolves the provider entry with getDataProvider. If the entry carries a cLiamProviderExchange,
 * CreateSharedMailboxWithOwnershipGroups runs on its exchangeManager. That call's error code and
 * message are forwarded as they are, and a returned tuple supplies ObjectGuid and CreatedGroups.
 * Without an Exchange provider, or when an exception occurs, Success is false and the activity
 * writes its own error code.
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
    /// This activity creates an Exchange shared mailbox and returns group data.
    /// </summary>
    public class C4ITLIAMCreateSharedMailboxActivity : cLIAMM42BaseActivity
    {
        #region arguments
        [Category("Input"), DisplayName("Config Id"), RequiredArgument]
        public InArgument<Guid> ConfigID { get; set; }

        [Category("Input"), DisplayName("Name"), RequiredArgument]
        public InArgument<string> Name { get; set; }

        [Category("Input"), DisplayName("Alias"), RequiredArgument]
        public InArgument<string> Alias { get; set; }

        [Category("Input"), DisplayName("Shared Mailbox Display Name")]
        public InArgument<string> MailboxDisplayName { get; set; }

        [Category("Input"), DisplayName("Primary SMTP Address")]
        public InArgument<string> PrimarySmtpAddress { get; set; }

        [Category("Output"), DisplayName("Success")]
        public OutArgument<bool> Success { get; set; }

        [Category("Output"), DisplayName("Object GUID")]
        public OutArgument<Guid> ObjectGuid { get; set; }

        /// <summary>
        /// Item2 of the manager's result, handed on unchanged: one four-string tuple per created
        /// group, or null.
        /// </summary>
        [Category("Output"), DisplayName("Created Groups")]
        public OutArgument<List<Tuple<string, string, string, string>>> CreatedGroups { get; set; }

        /// <summary>
        /// Either the manager's out value or a code set by this activity itself,
        /// WF_PROVIDER_INVALID or WF_ACTIVITY_EXCEPTION.
        /// </summary>
        [Category("Output"), DisplayName("Error Code")]
        public OutArgument<string> ErrorCode { get; set; }

        [Category("Output"), DisplayName("Error Message")]
        public OutArgument<string> ErrorMessage { get; set; }
        #endregion

        /// <summary>
        /// Every path through the try or catch sets Success; ObjectGuid and CreatedGroups are
        /// written only when the manager returns a non-null tuple.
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
                // Both error outputs start empty; each later branch, including the catch, writes
                // them again.
                ErrorCode.Set(context, string.Empty);
                ErrorMessage.Set(context, string.Empty);
                // The cache entry of the provider bound to ConfigID; it must hold an Exchange provider to continue.
                var providerEntry = getDataProvider(ConfigID.Get(context));
                // A null entry, or one whose provider is not an Exchange provider, fails this
                // combined check and takes the WF_PROVIDER_INVALID branch.
                if (providerEntry != null && providerEntry.Provider is cLiamProviderExchange exchangeProvider)
                {
                    string resultErrorCode;
                    string resultErrorMessage;
                    // Returns null on failure, with the explanation only in resultErrorCode and
                    // resultErrorMessage.
                    var result = exchangeProvider.exchangeManager.CreateSharedMailboxWithOwnershipGroups(
                        Name.Get(context),
                        Alias.Get(context),
                        MailboxDisplayName.Get(context),
                        PrimarySmtpAddress.Get(context),
                        out resultErrorCode,
                        out resultErrorMessage
                    );
                    // Assigned before the null check, so the manager's code and message are
                    // visible to the workflow whether creation succeeded or not.
                    ErrorCode.Set(context, resultErrorCode);
                    ErrorMessage.Set(context, resultErrorMessage);

                    if (result != null)
                    {
                        Success.Set(context, true);
                        ObjectGuid.Set(context, result.Item1);
                        CreatedGroups.Set(context, result.Item2);
                        // A null Item2 is logged as a count of 0 and passed to CreatedGroups as
                        // null.
                        cLogManager.LogEntry($"Shared mailbox creation succeeded. ObjectGuid='{result.Item1}', CreatedGroups='{result.Item2?.Count ?? 0}'");
                    }
                    else
                    {
                        // ObjectGuid and CreatedGroups keep no value from this run on this path.
                        Success.Set(context, false);
                        cLogManager.LogEntry($"Shared mailbox creation failed [{resultErrorCode}] {resultErrorMessage}", LogLevels.Error);
                    }
                }
                else
                {
                    Success.Set(context, false);
                    ErrorCode.Set(context, "WF_PROVIDER_INVALID");
                    ErrorMessage.Set(context, $"Provider is not a cLiamProviderExchange for config '{ConfigID.Get(context)}'.");
                    cLogManager.LogEntry($"Shared mailbox creation failed [WF_PROVIDER_INVALID] Provider is not a cLiamProviderExchange for config '{ConfigID.Get(context)}'.", LogLevels.Error);
                }
            }
            catch (Exception exc)
            {
                // An exception from the lookup or the mailbox call ends the run with Success false
                // and the exception text in ErrorMessage; it is not rethrown.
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
        /// The executor must be resolved before the schema reader and data reader, which are looked
        /// up through it; each field is fetched only while null.
        /// </summary>
        private void EnsureDataProviders(NativeActivityContext context)
        {
            if (executor == null) executor = context.GetExtension<IExtensionExecutor>();
            if (schemaReader == null) schemaReader = executor.Get<ISchemaReaderProvider>();
            if (dataProvider == null) dataProvider = executor.Get<IDataReaderProvider>();
        }
    }
}
