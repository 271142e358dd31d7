/*
 * Creates Active Directory service groups from a workflow step. Execute looks up the AD provider
 * registered under the config ID and converts the numeric scope and type inputs into the
 * provider's enums. It then passes the name, description and optional owner and member SIDs to
 * CreateServiceGroups. The returned list of tuples becomes CreatedGroups, and Success reports
 * whether that list was non-null. EnsureDataProviders runs before getDataProvider so that the
 * executor, schema reader and data reader fields are filled; when no AD provider is found, Success
 * is false and no groups are created.
 */
using System;
using System.Activities;
using System.Collections.Generic;
using System.ComponentModel;
using System.Json;
using System.Reflection;
using LORDALIX.Logging;
using ZalmeNo;
using static LiamAD.ADServiceGroupCreator;
using LiamWorkflowActivities;
using Matrix42.Contracts.Platform.Data;
using Matrix42.Workflows.Contracts;

namespace LORDALIX.LIAM.Activities
{
    public class C4ITLIAMCreateADServiceGroupActivity : cLIAMM42BaseActivity
    {
        [Category("Input")]
        [DisplayName("Config Id")]
        [RequiredArgument]
        public InArgument<Guid> ConfigID { get; set; }

        [Category("Input")]
        [DisplayName("Service Name")]
        [RequiredArgument]
        public InArgument<string> ServiceName { get; set; }

        [Category("Input")]
        [DisplayName("Description")]
        public InArgument<string> Description { get; set; }

        [Category("Input")]
        [DisplayName("Group Scope (2=Global, 4=Local, 8=Universal)")]
        public InArgument<int> GroupScope { get; set; }

        [Category("Input")]
        [DisplayName("Group Type (1=Distribution Group, 0=Security/General)")]
        public InArgument<int> GroupType { get; set; }

        [Category("Input")]
        [DisplayName("Owner SIDs (optional)")]
        public InArgument<IEnumerable<string>> OwnerSids { get; set; }

        [Category("Input")]
        [DisplayName("Member SIDs (optional)")]
        public InArgument<IEnumerable<string>> MemberSids { get; set; }

        [Category("Output")]
        [DisplayName("Success")]
        public OutArgument<bool> Success { get; set; }

        [Category("Output")]
        [DisplayName("Created Groups")]
        public OutArgument<List<Tuple<string, string, string, string>>> CreatedGroups { get; set; }

        protected override void Execute(NativeActivityContext context)
        {
            // Initialization runs once per process, before any provider lookup.
            if (!IsInitialized) this.Initialize(context);
            MethodBase CurrentMethod = MethodInfo.GetCurrentMethod();
            cLogManager.LogMethodBegin(CurrentMethod);

            try
            {
                cLogManager.LogEntry($"Executing activity '{this.GetType().Name}'");
                this.EnsureDataProviders(context);

                // The entry may be missing, or its Provider may be another provider type; both
                // cases give a null adProvider through the ?. and as operators.
                ProviderCacheEntry providerEntry = this.getDataProvider(this.ConfigID.Get(context));
                cLiamProviderAD adProvider = providerEntry?.Provider as cLiamProviderAD;
                if (adProvider != null)
                {
                    string serviceName = this.ServiceName.Get(context);
                    string serviceDescription = this.Description.Get(context);
                    // An unbound GroupScope defaults to 8 (Universal). Checking Expression rather
                    // than the value means any bound value is used exactly as given.
                    int scopeBit = (this.GroupScope.Expression != null) ? this.GroupScope.Get(context) : 8;
                    // Only 2, 4 and 8 are accepted; for example, 4 maps to DomainLocal, while 6
                    // throws. The exception leaves Execute after the finally block logs the method
                    // end.
                    eLiamAccessRoleScopes scope = scopeBit == 2 ? eLiamAccessRoleScopes.Global :
                                                 scopeBit == 4 ? eLiamAccessRoleScopes.DomainLocal :
                                                 scopeBit == 8 ? eLiamAccessRoleScopes.Universal :
                                                 throw new ArgumentOutOfRangeException("scopeBit", $"Ungültiger Gruppenbereich: {scopeBit}");
                    // An unbound GroupType defaults to 1 (Distribution), so the argument must be
                    // bound to 0 to get a Security group; any value other than 0 or 1 throws.
                    int typeBit = (this.GroupType.Expression != null) ? this.GroupType.Get(context) : 1;
                    ADGroupType type = typeBit == 1 ? ADGroupType.Distribution :
                                      typeBit == 0 ? ADGroupType.Security :
                                      throw new ArgumentOutOfRangeException("typeBit", $"Ungültiger Gruppentyp: {typeBit}");
                    // Unbound owner and member lists reach CreateServiceGroups as null rather than
                    // as empty sequences.
                    IEnumerable<string> ownerSids = (this.OwnerSids.Expression != null) ? this.OwnerSids.Get(context) : null;
                    IEnumerable<string> memberSids = (this.MemberSids.Expression != null) ? this.MemberSids.Get(context) : null;

                    var result = adProvider.CreateServiceGroups(serviceName, serviceDescription, scope, type, ownerSids, memberSids);

                    // Success depends only on the result being non-null, so an empty list still
                    // counts as success.
                    this.Success.Set(context, result != null);
                    this.CreatedGroups.Set(context, result);
                }
                else
                {
                    // CreatedGroups is left unset on this path.
                    this.Success.Set(context, false);
                }
            }
            finally
            {
                // There is no catch, so any exception still reaches the workflow once the end has
                // been logged.
                cLogManager.LogMethodEnd(CurrentMethod);
            }
        }

        /// <summary>
        /// The executor is filled first, because the schema reader and data reader are fetched from
        /// it. Fields that are already set are kept, so later runs on the same activity instance
        /// reuse them.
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
