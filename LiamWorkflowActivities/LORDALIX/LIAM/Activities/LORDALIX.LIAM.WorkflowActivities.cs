/*
 * Five workflow activities that connect to a configured access provider and read from it or change
 * it, each from one Execute method. Each run follows the same order: run base initialization while
 * the base's static flag is false, log method entry, and resolve the executor and data readers
 * once per activity instance. It then calls a base-class helper, blocking on its task, maps the
 * result to output arguments, and always logs method exit in the finally block. The initialize
 * activity loads configuration rows for a config id, builds a provider, logs it on and hands it to
 * the base cache. The query activities turn the helper results into JSON arrays.
 */
using System;
using Matrix42.Contracts.Platform.Data;
using System.Data;
using System.Collections.Generic;
using System.Json;
using System.Reflection;
using System.Reflection.Emit;
using System.Linq;
using Matrix42.Contracts.Platform.General;
using System.ComponentModel;
using System.Activities;
using LORDALIX.Logging;
using Matrix42.Workflows.Contracts;
using LiamWorkflowActivities;

namespace LORDALIX.LIAM.Activities
{
    /// <summary>
    /// Loads one provider configuration by its object id, creates the matching provider, logs it on
    /// and caches it on success. Logon failures and exceptions are reported through Success,
    /// Message and ErrorCode instead of being rethrown.
    /// </summary>
    public class C4ITLIAMInitializeProviderActivity : cLIAMM42BaseActivity
    {

        /// <summary>
        /// Passed unchanged to createProvider as the credential for the provider account.
        /// </summary>
        [RequiredArgument]
        [Category("Credentials")]
        public InArgument<SecureData> Password { get; set; }

        /// <summary>
        /// Expression-ObjectId of the configuration object, used as the filter for all five
        /// configuration queries below.
        /// </summary>
        [RequiredArgument]
        [Category("Input")]
        [DisplayName("Config Id")]
        public InArgument<Guid> ConfigID { get; set; }

        [Category("Output")]
        [DisplayName("Success")]
        public OutArgument<bool> Success { get; set; }

        [Category("Output")]
        [DisplayName("Message")]
        public OutArgument<string> Message { get; set; }

        /// <summary>
        /// Empty after a successful logon. Otherwise it holds the Exchange provider's own code,
        /// WF_PROVIDER_LOGON_FAILED for other providers, or WF_ACTIVITY_EXCEPTION when anything
        /// throws.
        /// </summary>
        [Category("Output")]
        [DisplayName("Error Code")]
        public OutArgument<string> ErrorCode { get; set; }

        protected override void Execute(NativeActivityContext context)
        {
            // IsInitialized is read through the base class, so it is static and shared by every
            // activity type in this file.
            if (!cLIAMM42BaseActivity.IsInitialized)
                Initialize(context);

            // Captured once so the begin and end log entries name the same method, including when
            // the try block throws.
            MethodBase myMethodBase = System.Reflection.MethodBase.GetCurrentMethod();
            cLogManager.LogMethodBegin(myMethodBase);
            try
            {
                cLogManager.LogEntry("Executing activity '" + this.GetType().Name + "':", LogLevels.Debug);
                cLogManager.LogEntry("  Local server name: " + System.Environment.MachineName, LogLevels.Debug);
                cLogManager.LogEntry(string.Format("  Activity input string: {0}", ConfigID.Get(context)), LogLevels.Debug);

                // Must run before any GetDataList call, because dataProvider can still be null on
                // the first execution of this instance.
                EnsureDataProviders(context);

                // Setup output variables
                ErrorCode.Set(context, string.Empty);
                Message.Set(context, string.Empty);
                SecureData passwordData = Password.Get(context);

                Guid eoid = ConfigID.Get(context);

                // The Guid is formatted into a quoted filter, e.g. [Expression-ObjectId] =
                // '1b4e…', so it matches the single configuration object.
                var configProvider = dataProvider.GetDataList(constFragmentNameConfigProviderMain, "ID, [Expression-ObjectId] as EOID, GCCDomain, GCCTarget, GCCMaxDepth, GCCgroupLDAPFilter, GCCgroupOUPath, GCCPermissionGroupStrategy, GCCtargetType", string.Format("[Expression-ObjectId] = '{0}'", eoid));
                // First() throws when no row matches, and the cast expects the ID column to hold a
                // Guid. Either failure ends in the catch with WF_ACTIVITY_EXCEPTION.
                Guid providerId = (Guid)configProvider.First()["ID"];
                // At least one account row is needed: providerAccounts.First() below throws on an
                // empty result before createProvider is reached.
                var providerAccounts = dataProvider.GetDataList(constFragmentNameConfigProviderBase, "Account", string.Format("[Expression-ObjectID] = '{0}'", eoid));

                // known custom fields
                var providerCustomFields = dataProvider.GetDataList(constFragmentNameConfigProviderAdditionalAttributes, "Name, Value", string.Format("[Expression-ObjectID] = '{0}'", eoid));

                var customTags = dataProvider.GetDataList(constFragmentNameCustomTagBase, "Key, Name", string.Format("[Expression-ObjectID] = '{0}'", eoid));

                // Columns of the joined NamingConvention object are aliased to flat names such as
                // Description and NamingTemplate in each returned row.
                var providerNamingConv = dataProvider.GetDataList(constFragmentNameConfigNamingConvention, "ID, Usage, NamingConvention.Description as Description, NamingConvention.DescriptionTemplate as DescriptionTemplate, NamingConvention.Name as Name, NamingConvention.NamingTemplate as NamingTemplate, NamingConvention.Wildcard as Wildcard", string.Format("[Expression-ObjectID] = '{0}'", eoid));

                // Only the first configuration row and the first account row are used, even if the
                // filter matches more.
                cLiamProviderBase createdProvider = createProvider(configProvider.First(), providerAccounts.First(), providerCustomFields, providerNamingConv, customTags, passwordData);

                // Blocks the workflow thread on the async logon. GetAwaiter().GetResult() rethrows
                // the original exception rather than an AggregateException, so the catch message
                // stays readable.
                bool connected = createdProvider.LogonAsync().GetAwaiter().GetResult();

                if (connected)
                {
                    // Only a logged-on provider is added, keyed by both the provider row id and
                    // the configuration object id.
                    cLIAMM42BaseActivity.AddCache(providerId, eoid, createdProvider);
                } else
                {
                    Message.Set(context, createdProvider.GetLastErrorMessage());
                    // Only the Exchange provider exposes its own error code. Any other provider
                    // type gets the generic logon code.
                    var exchangeProvider = createdProvider as cLiamProviderExchange;
                    if (exchangeProvider != null)
                        ErrorCode.Set(context, exchangeProvider.GetLastErrorCode());
                    else
                        ErrorCode.Set(context, "WF_PROVIDER_LOGON_FAILED");
                }

                // Success mirrors the logon result, so false here comes with the provider's last
                // error message.
                Success.Set(context, connected);
            }
            catch (Exception exc)
            {
                cLogManager.LogException(exc, LogLevels.Error);

                // Exceptions are not rethrown. The workflow has to branch on Success and
                // ErrorCode.
                Success.Set(context, false);
                ErrorCode.Set(context, "WF_ACTIVITY_EXCEPTION");
                Message.Set(context, exc.Message);
            }
            finally
            {
                cLogManager.LogMethodEnd(myMethodBase);
            }
        }

        /// <summary>
        /// Resolves the three services lazily and keeps them in base fields for later executions.
        /// The executor has to come first, because the other two are obtained from it.
        /// </summary>
        void EnsureDataProviders(NativeActivityContext context)
        {
            if (this.executor == null)
                this.executor = context.GetExtension<IExtensionExecutor>();

            if (this.schemaReader == null)
                this.schemaReader = executor.Get<ISchemaReaderProvider>();

            if (this.dataProvider == null)
                this.dataProvider = executor.Get<IDataReaderProvider>();
        }

    }


    /// <summary>
    /// Returns the data areas of one configured provider as a JSON array, together with Success and
    /// error outputs.
    /// </summary>
    public class C4ITLIAMGetDataAreasFromProviderActivity : cLIAMM42BaseActivity
    {
        [RequiredArgument]
        [Category("Input")]
        [DisplayName("Config Id")]
        public InArgument<Guid> ConfigID { get; set; }
         

        [Category("Output")]
        [DisplayName("DataAreas")]
        public OutArgument<JsonArray> DataAreas { get; set; }
        [Category("Output")]
        [DisplayName("Success")]
        public OutArgument<bool> Success { get; set; }
        [Category("Output")]
        [DisplayName("Error Code")]
        public OutArgument<string> ErrorCode { get; set; }
        [Category("Output")]
        [DisplayName("Error Message")]
        public OutArgument<string> ErrorMessage { get; set; }

        protected override void Execute(NativeActivityContext context)
        {
            if (!cLIAMM42BaseActivity.IsInitialized)
                Initialize(context);

            MethodBase myMethodBase = System.Reflection.MethodBase.GetCurrentMethod();
            cLogManager.LogMethodBegin(myMethodBase);
            try
            {
                cLogManager.LogEntry("Executing activity '" + this.GetType().Name + "':", LogLevels.Debug);
                cLogManager.LogEntry("  Local server name: " + System.Environment.MachineName, LogLevels.Debug);
                cLogManager.LogEntry(string.Format("  Activity input string: {0}", ConfigID.Get(context)), LogLevels.Debug);

                EnsureDataProviders(context);

                //Setup output variables
                
                Success.Set(context, false);
                ErrorCode.Set(context, string.Empty);
                ErrorMessage.Set(context, string.Empty);

                // A null helper result becomes an empty sequence, so DataAreas is an empty JSON
                // array rather than null.
                IEnumerable<DataAreaEntry> dataAreas = getDataAreasFromProvider(ConfigID.Get(context)).GetAwaiter().GetResult()
                     ?? Enumerable.Empty<DataAreaEntry>();

                // Each entry is serialized with Newtonsoft and parsed back into a System.Json
                // value. Select is lazy, so this work and its exceptions happen inside the
                // JsonArray constructor below, still within the try.
                IEnumerable<JsonValue> dataAreaJson = dataAreas.Select((DataAreaEntry da) =>
                    JsonValue.Parse(Newtonsoft.Json.JsonConvert.SerializeObject(da))
                );

                DataAreas.Set(context, new JsonArray(dataAreaJson));

                Success.Set(context, true);

                // check if there was an error thrown during provider operation
                if (!string.IsNullOrWhiteSpace(this.LastOperationErrorCode))
                {
                    Success.Set(context, false);
                    ErrorCode.Set(context, this.LastOperationErrorCode);
                    ErrorMessage.Set(context, this.LastOperationErrorMessage);
                }
            }
            catch (Exception exc)
            {
                cLogManager.LogException(exc, LogLevels.Error);

                Success.Set(context, false);
                ErrorCode.Set(context, "WF_ACTIVITY_EXCEPTION");
                ErrorMessage.Set(context, exc.Message);
            }
            finally
            {
                cLogManager.LogMethodEnd(myMethodBase);
            }
        }
        /// <summary>
        /// Same lazy resolution as in the other activities. The executor must exist before the two
        /// readers can be fetched from it.
        /// </summary>
        void EnsureDataProviders(NativeActivityContext context)
        {
            if (this.executor == null)
                this.executor = context.GetExtension<IExtensionExecutor>();

            if (this.schemaReader == null)
                this.schemaReader = executor.Get<ISchemaReaderProvider>();

            if (this.dataProvider == null)
                this.dataProvider = executor.Get<IDataReaderProvider>();
        }
    }

    /// <summary>
    /// Returns the security groups of one configured provider as a JSON array. It follows the same
    /// output and error rules as the data area activity.
    /// </summary>
    public class C4ITLIAMGetSecurityGroupsFromProviderActivity : cLIAMM42BaseActivity
    {
        [RequiredArgument]
        [Category("Input")]
        [DisplayName("Config Id")]
        public InArgument<Guid> ConfigID { get; set; }


        [Category("Output")]
        [DisplayName("SecurityGroups")]
        public OutArgument<JsonArray> SecurityGroups { get; set; }
        [Category("Output")]
        [DisplayName("Success")]
        public OutArgument<bool> Success { get; set; }
        [Category("Output")]
        [DisplayName("Error Code")]
        public OutArgument<string> ErrorCode { get; set; }
        [Category("Output")]
        [DisplayName("Error Message")]
        public OutArgument<string> ErrorMessage { get; set; }

        protected override void Execute(NativeActivityContext context)
        {
            if (!cLIAMM42BaseActivity.IsInitialized)
                Initialize(context);

            MethodBase myMethodBase = System.Reflection.MethodBase.GetCurrentMethod();
            cLogManager.LogMethodBegin(myMethodBase);
            try
            {
                cLogManager.LogEntry("Executing activity '" + this.GetType().Name + "':", LogLevels.Debug);
                cLogManager.LogEntry("  Local server name: " + System.Environment.MachineName, LogLevels.Debug);
                cLogManager.LogEntry(string.Format("  Activity input string: {0}", ConfigID.Get(context)), LogLevels.Debug);

                EnsureDataProviders(context);

                //Setup output variables
                Success.Set(context, false);
                ErrorCode.Set(context, string.Empty);
                ErrorMessage.Set(context, string.Empty);


                // A null result yields an empty JSON array. Success still ends up true unless a
                // provider error code was recorded.
                IEnumerable<SecurityGroupEntry> groups = getSecurityGroupsFromProvider(ConfigID.Get(context)).GetAwaiter().GetResult()
                     ?? Enumerable.Empty<SecurityGroupEntry>();

                // Each group entry becomes one JSON object through a Newtonsoft round trip, and
                // this runs lazily when the array is built.
                IEnumerable<JsonValue> groupEntriesJson = groups.Select((SecurityGroupEntry sg) =>
                    JsonValue.Parse(Newtonsoft.Json.JsonConvert.SerializeObject(sg))
                );

                SecurityGroups.Set(context, new JsonArray(groupEntriesJson));

                Success.Set(context, true);

                // check if there was an error thrown during provider operation
                if (!string.IsNullOrWhiteSpace(this.LastOperationErrorCode))
                {
                    Success.Set(context, false);
                    ErrorCode.Set(context, this.LastOperationErrorCode);
                    ErrorMessage.Set(context, this.LastOperationErrorMessage);
                }
            }
            catch (Exception exc)
            {
                cLogManager.LogException(exc, LogLevels.Error);

                Success.Set(context, false);
                ErrorCode.Set(context, "WF_ACTIVITY_EXCEPTION");
                ErrorMessage.Set(context, exc.Message);
            }
            finally
            {
                cLogManager.LogMethodEnd(myMethodBase);
            }
        }
        /// <summary>
        /// Resolves the executor first, then the schema and data readers from it, and each only
        /// when still null.
        /// </summary>
        void EnsureDataProviders(NativeActivityContext context)
        {
            if (this.executor == null)
                this.executor = context.GetExtension<IExtensionExecutor>();

            if (this.schemaReader == null)
                this.schemaReader = executor.Get<ISchemaReaderProvider>();

            if (this.dataProvider == null)
                this.dataProvider = executor.Get<IDataReaderProvider>();
        }
    }

    /// <summary>
    /// Returns the person Guids of a data area's owners. It has no Success or error outputs, so a
    /// failure can only be seen in the log.
    /// </summary>
    public class C4ITLIAMGetOwnersFromDataAreaActivity : cLIAMM42BaseActivity
    {
        [RequiredArgument]
        [Category("Input")]
        [DisplayName("DataArea Id")]
        public InArgument<Guid> DataAreaID { get; set; }


        [Category("Output")]
        [DisplayName("Owner User IDs")]
        public OutArgument<JsonArray> OwnerUserIDs { get; set; }

        protected override void Execute(NativeActivityContext context)
        {
            if (!cLIAMM42BaseActivity.IsInitialized)
                Initialize(context);

            MethodBase myMethodBase = System.Reflection.MethodBase.GetCurrentMethod();
            cLogManager.LogMethodBegin(myMethodBase);
            try
            {
                cLogManager.LogEntry("Executing activity '" + this.GetType().Name + "':", LogLevels.Debug);
                cLogManager.LogEntry("  Local server name: " + System.Environment.MachineName, LogLevels.Debug);
                cLogManager.LogEntry(string.Format("  Activity input string: {0}", DataAreaID.Get(context)), LogLevels.Debug);

                EnsureDataProviders(context);

                // Owner user infos come from the data area. A null result is replaced by an empty
                // list so the mapping below still runs.
                List<cLiamUserInfo> ownerInfosFromDataArea =
                    this.getOwnerInfosFromDataArea(DataAreaID.Get(context)).GetAwaiter().GetResult()
                    ?? new List<cLiamUserInfo>();

                // Maps the owner users to person Guids. A null result becomes an empty list, which
                // gives an empty JSON array.
                List<Guid> ownerPersonsFromDataArea =
                    this.getPersonsFromUsers(ownerInfosFromDataArea)
                    ?? new List<Guid>();

                // JsonConvert writes a Guid as a quoted string, so each array element is a JSON
                // string value rather than an object.
                IEnumerable<JsonValue> userIDJsonArray = ownerPersonsFromDataArea.Select((Guid user) =>
                    JsonValue.Parse(Newtonsoft.Json.JsonConvert.SerializeObject(user))
                );

                OwnerUserIDs.Set(context, new JsonArray(userIDJsonArray));
            }
            catch (Exception exc)
            {
                // The exception is only logged. OwnerUserIDs is not set on this path.
                cLogManager.LogException(exc, LogLevels.Error);
            }
            finally
            {
                cLogManager.LogMethodEnd(myMethodBase);
            }
        }
        /// <summary>
        /// The executor must be resolved before the schema and data readers, because both are
        /// fetched from it.
        /// </summary>
        void EnsureDataProviders(NativeActivityContext context)
        {
            if (this.executor == null)
                this.executor = context.GetExtension<IExtensionExecutor>();

            if (this.schemaReader == null)
                this.schemaReader = executor.Get<ISchemaReaderProvider>();

            if (this.dataProvider == null)
                this.dataProvider = executor.Get<IDataReaderProvider>();
        }
    }

    /// <summary>
    /// Grants a user an access type on a data area and reports only whether the result was valid.
    /// </summary>
    public class C4ITLIAMGrantPermissionActivity : cLIAMM42BaseActivity
    {
        [RequiredArgument]
        [Category("Input")]
        [DisplayName("DataArea Id")]
        public InArgument<Guid> DataAreaID { get; set; }

        [RequiredArgument]
        [Category("Input")]
        [DisplayName("User Id")]
        public InArgument<Guid> UserID { get; set; }

        /// <summary>
        /// The integer is passed unchanged to grantPermission, and its meaning is decided there.
        /// </summary>
        [RequiredArgument]
        [Category("Input")]
        [DisplayName("AccessType")]
        public InArgument<int> AccessType { get; set; }

        [Category("Output")]
        [DisplayName("Success")]
        public OutArgument<bool> Success { get; set; }

        protected override void Execute(NativeActivityContext context)
        {
            if (!cLIAMM42BaseActivity.IsInitialized)
                Initialize(context);

            MethodBase myMethodBase = System.Reflection.MethodBase.GetCurrentMethod();
            cLogManager.LogMethodBegin(myMethodBase);
            try
            {
                cLogManager.LogEntry("Executing activity '" + this.GetType().Name + "':", LogLevels.Debug);
                cLogManager.LogEntry("  Local server name: " + System.Environment.MachineName, LogLevels.Debug);
                cLogManager.LogEntry(string.Format("  Activity input string: {0}", DataAreaID.Get(context)), LogLevels.Debug);

                EnsureDataProviders(context);

                // Guid.Empty is passed as the fourth argument. The call blocks until the grant
                // task completes.
                cLiamPermissionResult grantResult = grantPermission(DataAreaID.Get(context), UserID.Get(context), AccessType.Get(context), Guid.Empty)
                    .GetAwaiter().GetResult();

                // Success reflects only the result's Valid flag. Any exception, including a null
                // result here, is only logged, and Success is left unset.
                Success.Set(context, grantResult.Valid);
            }
            catch(Exception exc)
            {
                cLogManager.LogException(exc, LogLevels.Error);
            }
            finally
            {
                cLogManager.LogMethodEnd(myMethodBase);
            }
        }
        /// <summary>
        /// Lazily fills executor, schemaReader and dataProvider in that order, so grantPermission
        /// can read data through them.
        /// </summary>
        void EnsureDataProviders(NativeActivityContext context)
        {
            if (this.executor == null)
                this.executor = context.GetExtension<IExtensionExecutor>();

            if (this.schemaReader == null)
                this.schemaReader = executor.Get<ISchemaReaderProvider>();

            if (this.dataProvider == null)
                this.dataProvider = executor.Get<IDataReaderProvider>();
        }
    }
}
