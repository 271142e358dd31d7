/*
 * Creates a data area folder through the NTFS provider registered under a config ID and returns
 * the provider's result token as JSON. Execute first fills the executor and reader fields through
 * EnsureDataProviders. It then looks up the provider and passes it the new and parent folder
 * paths.
 */
using LORDALIX.Logging;
using LORDALIX.LIAM;
using ZalmeNo;
using LiamWorkflowActivities;
using Matrix42.Contracts.Platform;
using Matrix42.Contracts.Platform.Data;
using Matrix42.Workflows.Contracts;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Activities;
using System.ComponentModel;
using System.Json;
using static LORDALIX.Logging.cLogManager;

namespace LORDALIX.LIAM.Activities
{
    public class C4ITLIAMCreateDataAreaActivity : cLIAMM42BaseActivity
    {
        [Category("Input")]
        [DisplayName("Config Id")]
        [RequiredArgument]
        public InArgument<Guid> ConfigID { get; set; }

        [RequiredArgument]
        public InArgument<string> NewFolderPath { get; set; }

        [RequiredArgument]
        public InArgument<string> ParentFolderPath { get; set; }

        [Category("Output")]
        [DisplayName("Result")]
        public OutArgument<JsonValue> ResultToken { get; set; }



        protected override void Execute(NativeActivityContext context)
        {
            EnsureDataProviders(context);
            Guid configID = this.ConfigID.Get(context);
            ProviderCacheEntry providerEntry = getDataProvider(configID);
            cLiamProviderNtfs ntfsProvider = providerEntry.Provider as cLiamProviderNtfs;
            // The async call is blocked on with GetAwaiter().GetResult(), so the activity finishes
            // synchronously. Any exception surfaces unwrapped rather than as an
            // AggregateException.
            ZalmeNo.ResultToken result = ntfsProvider.CreateDataAreaAsync(NewFolderPath.Get(context), ParentFolderPath.Get(context)).GetAwaiter().GetResult();
            // The token is serialized with Newtonsoft.Json and reparsed into a System.Json
            // JsonValue, which is the type the output argument holds.
            ResultToken.Set(context, JsonValue.Parse(Newtonsoft.Json.JsonConvert.SerializeObject(result)));
        }

        /// <summary>
        /// Fills the executor before the two readers that are taken from it, and keeps any field
        /// that is already set.
        /// </summary>
        private void EnsureDataProviders(NativeActivityContext context)
        {
            if (this.executor == null)
                this.executor = context.GetExtension<IExtensionExecutor>();
            if (this.schemaReader == null)
                this.schemaReader = this.executor.Get<ISchemaReaderProvider>();
            if (this.dataProvider == null)
                this.dataProvider = this.executor.Get<IDataReaderProvider>();
        }
    }
}
