/*
 * Builds LIAM provider objects from configuration rows, keeps them in a process-wide cache, checks
 * the product license, and offers operations that list security groups and data areas, read
 * owners, grant or revoke permissions, and create Exchange or Teams objects. Most public
 * operations follow the same path: make sure a license instance exists and is valid, look up a
 * cached provider by a configuration GUID, call that provider, then turn its answer into platform
 * entry objects. The cache is filled only through AddCache, and the lookups here never create a
 * provider on a miss, so they return null until some caller has built a provider with
 * createProvider and added it. The dataProvider field must be set before anything that reads
 * fragments or the license row runs. Failures are logged and become null, false or empty results
 * instead of exceptions, and the security-group and data-area readers also record an error code
 * and message on the instance.
 */
using LORDALIX.LIAM;
using LORDALIX.Logging;
using Matrix42.Common;
using Matrix42.Contracts.Platform.Data;
using Matrix42.Contracts.Platform.General;
using Matrix42.Workflows.Contracts;
using System;
using System.Activities;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;


namespace LiamWorkflowActivities
{
    /// <summary>
    /// Abstract and derived from NativeActivity, so each concrete activity supplies its own
    /// Execute. Static members (license state, logger setup flag, provider cache) are shared by
    /// every activity in the app domain, while the provider fields and the last error belong to one
    /// instance.
    /// </summary>
    public abstract class cLIAMM42BaseActivity : NativeActivity
    {
        /// <summary>
        /// Static, so only the first successful Initialize in the app domain does the setup; later
        /// calls see true and return at once.
        /// </summary>
        public static bool IsInitialized { get; private set; } = false;

        /// <summary>
        /// Serializes Initialize so two activities starting together cannot both create the file
        /// logger.
        /// </summary>
        private static object initLock = new object();

        /// <summary>
        /// Turned into a Guid and passed to the license object's constructor in
        /// LoadLicensingInformation, so it must remain a parseable GUID string or new Guid throws
        /// there.
        /// </summary>
        public const string LiamProductGuid = "28757DE2-690F-4D3B-9AB7-4AB7FB630901";

        public const string constFragmentNameDataAreaTargetPickupType = "LORDALIX_DataAreaTargetPickupType";

        /// <summary>
        /// Fragment read by getDataAreaFromId and getOwnerInfosFromDataArea for the
        /// DataAreaConfiguration and technicalName values of a data-area object.
        /// </summary>
        public const string constFragmentNameDataAreaMain = "LORDALIX_DataAreaClassBase";


        public const string constFragmentNameConfigProviderMain = "LORDALIX_GCC_DataArea_Collector";

        /// <summary>
        /// Source of the license column queried by getLicenseString.
        /// </summary>
        public const string constFragmentNameAddonConfigClassBase = "LORDALIX_AddonConfigClassBase";

        public const string constFragmentNameConfigProviderBase = "SPSGenericConnectorConfigurationClassBase";

        public const string constFragmentNameConfigProviderAdditionalAttributes = "LORDALIX_GCC_DataArea_Collector_AdditionalAttributes";

        public const string constFragmentNameCustomTagBase = "LORDALIX_DataAreaCustomTagClassBase";

        public const string constFragmentNameNamingConvention = "LORDALIX_LIAMNamingConvention";

        public const string constFragmentNameConfigNamingConvention = "LORDALIX_LIAMConfigNamingConvention";

        public const string constTypeNameConfigProvider = "LORDALIX_GCC_DataAreaCollectorType";

        /// <summary>
        /// Queried by UserPrincipalName in getPersonsFromUsers, by object ID in grantPermission,
        /// and with a filtered list query in revokePermission.
        /// </summary>
        public const string constFragmentNameAccountAd = "SPSAccountClassAD";

        /// <summary>
        /// Gives an account's Owner in getPersonsFromUsers and its Expression-ObjectId in the grant
        /// and revoke paths.
        /// </summary>
        public const string constFragmentNameAccountBase = "SPSAccountClassBase";

        /// <summary>
        /// Read by person or owner ID for PrimaryAccount, ID and Expression-ObjectID.
        /// </summary>
        public const string constFragmentNameUserBase = "SPSUserClassBase";

        /// <summary>
        /// Read for the State column that decides whether a user counts as active in
        /// getPersonsFromUsers.
        /// </summary>
        public const string constFragmentNameCommon = "SPSCommonClassBase";

        /// <summary>
        /// Entries keyed by configuration class ID. The same entry objects sit in
        /// ProviderCacheByObjectID, and this dictionary also serves as the lock object for both.
        /// </summary>
        private static readonly Dictionary<Guid, ProviderCacheEntry> ProviderCacheByID = new Dictionary<Guid, ProviderCacheEntry>();

        /// <summary>
        /// Same entries keyed by object ID, so a caller holding either GUID finds the provider; an
        /// expired hit through either key removes the entry from both dictionaries.
        /// </summary>
        private static readonly Dictionary<Guid, ProviderCacheEntry> ProviderCacheByObjectID = new Dictionary<Guid, ProviderCacheEntry>();

        /// <summary>
        /// Not assigned anywhere in this class, so whoever creates the activity must set them.
        /// dataProvider backs every fragment lookup and the license query; executor and
        /// schemaReader are not read here.
        /// </summary>
        internal IExtensionExecutor executor;
        internal ISchemaReaderProvider schemaReader;
        internal IDataReaderProvider dataProvider;

        /// <summary>
        /// Last failed operation code populated by activities when common guard checks fail.
        /// </summary>
        protected string LastOperationErrorCode { get; private set; } = string.Empty;

        /// <summary>
        /// Last failed operation message populated by activities when common guard checks fail.
        /// </summary>
        protected string LastOperationErrorMessage { get; private set; } = string.Empty;

        /// <summary>
        /// Reset stored operation failure details for next activity execution.
        /// </summary>
        protected void ClearOperationError()
        {
            // Called at the start of the security-group and data-area readers so an error stored
            // by an earlier run on the same instance is not reported for the new one.
            LastOperationErrorCode = string.Empty;
            LastOperationErrorMessage = string.Empty;
        }

        /// <summary>
        /// Store structured failure details which shall be logged/output by concrete activities.
        /// </summary>
        protected void SetOperationError(string code, string message)
        {
            // A blank or whitespace code falls back to WF_OPERATION_FAILED, so the code is never
            // empty after a failure, and a null message becomes empty. Example:
            // SetOperationError(" ", null) stores WF_OPERATION_FAILED with an empty message.
            LastOperationErrorCode = string.IsNullOrWhiteSpace(code) ? "WF_OPERATION_FAILED" : code;
            LastOperationErrorMessage = message ?? string.Empty;
            // Each stored failure is also logged at Error level, so callers that set an error need
            // not log it again.
            cLogManager.LogEntry($"[{LastOperationErrorCode}] {LastOperationErrorMessage}", LogLevels.Error);
        }

        /// <summary>
        /// Centralizes provider diagnostics extraction and normalizes fallback messages.
        /// </summary>
        protected void SetOperationErrorFromProvider(LORDALIX.LIAM.cLiamProviderBase provider, string fallbackCode, string fallbackMessage)
        {
            // Exchange providers report both a code and a message; every other provider, and a
            // null one, goes to the generic path below, which asks only for a message.
            if (provider is LORDALIX.LIAM.cLiamProviderExchange exchangeProvider)
            {
                string providerCode = exchangeProvider.GetLastErrorCode();
                string providerMessage = exchangeProvider.GetLastErrorMessage();
                // Provider details win only if at least one half is present, and each missing half
                // is filled from its fallback on its own. Example: empty code with message
                // "timeout" stores fallbackCode together with "timeout".
                if (!string.IsNullOrWhiteSpace(providerCode) || !string.IsNullOrWhiteSpace(providerMessage))
                {
                    SetOperationError(
                        string.IsNullOrWhiteSpace(providerCode) ? fallbackCode : providerCode,
                        string.IsNullOrWhiteSpace(providerMessage) ? fallbackMessage : providerMessage);
                    // Returning here keeps the generic path from replacing the provider's own code
                    // with fallbackCode.
                    return;
                }
            }

            // With a null provider the ?. gives null, so fallbackMessage is used; on this path the
            // stored code is always fallbackCode.
            string providerFallbackMessage = provider?.GetLastErrorMessage();
            SetOperationError(fallbackCode, string.IsNullOrWhiteSpace(providerFallbackMessage)
                ? fallbackMessage
                : providerFallbackMessage);
        }

        /// <summary>
        /// Sets up the file logger once per app domain; the context argument is not read. Any
        /// exception is caught and dropped; if it happens before IsInitialized is set, the flag
        /// stays false and the next call tries the setup again.
        /// </summary>
        protected void Initialize(NativeActivityContext context)
        {
            try
            {
                lock (initLock)
                {
                    // Checked inside the lock so a caller that waited on it sees the flag set by
                    // the first caller and skips the setup.
                    if (IsInitialized) return;

                    // The executing assembly is handed both to the file logger and to
                    // LogAssemblyInfo below.
                    Assembly self = System.Reflection.Assembly.GetExecutingAssembly();
                    cLogManagerFile.CreateInstance(true, self);

                    MethodBase CM = MethodInfo.GetCurrentMethod();
                    cLogManager.LogMethodBegin(CM);

                    cLogManager.DefaultLogger.LogAssemblyInfo(self, LORDALIX.Logging.LogLevels.Info);

                    IsInitialized = true;

                    cLogManager.LogMethodEnd(CM);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the IsValid flag of the shared, app-domain-wide license instance. A new instance
        /// is built only when none exists or force is true; otherwise the existing one is reused
        /// and the license row is not read again. When no license string is found the new instance
        /// is left unloaded, and its own IsValid decides the result.
        /// </summary>
        public bool LoadLicensingInformation(bool force = false)
        {
            if (LORDALIX.Matrix42.ServerInfo.cLORDALIXLicenseM42ESM.Instance == null || force)
            {
                // clear -> check licenses no matter whats initiated in current appdomain
                LORDALIX.Matrix42.ServerInfo.cLORDALIXLicenseM42ESM.Instance = null;

                // The constructed object is not stored here. The lines after this read
                // cLLORDALIXLicenseM42ESM.Instance, so they depend on the constructor making
                // itself the Instance.
                new LORDALIX.Matrix42.ServerInfo.cLORDALIXLicenseM42ESM(new Guid(cLIAMM42BaseActivity.LiamProductGuid));
                // Reads through dataProvider, so that field must be set before the first license
                // check in the app domain.
                string licString = getLicenseString();
                // A null result, from a missing fragment or a failed query, and an empty string
                // both skip loading.
                if (!string.IsNullOrEmpty(licString))
                    LORDALIX.Matrix42.ServerInfo.cLORDALIXLicenseM42ESM.Instance.LoadFromString(licString);
            }
            return LORDALIX.Matrix42.ServerInfo.cLORDALIXLicenseM42ESM.Instance.IsValid;
        }

        /// <summary>
        /// Returns the license column of the first addon config row whose
        /// UsedInTypeLORDALIX_LIAMConfigurationType is set, or null when no row matches or the
        /// query throws.
        /// </summary>
        private string getLicenseString()
        {
            MethodBase CM = MethodInfo.GetCurrentMethod();
            cLogManager.LogMethodBegin(CM);

            try
            {
                DataRow[] data = dataProvider.GetDataList(constFragmentNameAddonConfigClassBase, "license", $"UsedInTypeLORDALIX_LIAMConfigurationType is not null");
                // When several rows match, only data[0] is used, in whatever order GetDataList
                // returns them.
                if (data.Length == 0)
                {
                    cLogManager.LogEntry("Addon Config fragment not found");
                    return null;
                }

                string license = cLIAMHelper.getStringFromObject(data[0]["license"], "");
                // The full license string is written to the log at the default level.
                cLogManager.LogEntry($"Addon Config license: {license}");

                return license;
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
                return null;
            }
            finally
            {
                cLogManager.LogMethodEnd(CM);
            }
        }

        /// <summary>
        /// Picks the concrete provider class for ProviderData.ProviderType.
        /// LoadLicensingInformation runs without force first, so a license instance exists
        /// afterwards, and ReplaceCustomTags runs on ProviderData before any constructor receives
        /// it.
        /// </summary>
        private cLiamProviderBase CreateProviderInstance(cLiamConfiguration LiamConfiguration, cLiamProviderData ProviderData)
        {
            LoadLicensingInformation();

            // replace custom tags
            ProviderData.ReplaceCustomTags();

            // ProviderType comes from GCCtargetType, which createProvider defaults to 0; any value
            // outside these four cases, including one that only casts to the enum, returns null.
            switch (ProviderData.ProviderType)
            {
                case eLiamProviderTypes.MsTeams:
                    return new cLiamProviderMsTeams(LiamConfiguration, ProviderData);
                case eLiamProviderTypes.Ntfs:
                    return new cLiamProviderNtfs(LiamConfiguration, ProviderData);
                case eLiamProviderTypes.ActiveDirectory:
                    return new cLiamProviderAD(LiamConfiguration, ProviderData);
                case eLiamProviderTypes.Exchange:
                    return new cLiamProviderExchange(LiamConfiguration, ProviderData);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Caches one provider under two keys, the configuration class ID and its object ID, and
        /// both dictionaries point at the same entry. An existing entry for either key is
        /// overwritten, not duplicated. Each entry lives 15 minutes from insertion; for example, an
        /// entry added at 10:00:00 UTC is treated as valid until 10:15:00 UTC. These dictionaries
        /// are static and locked together, as they are shared by every activity instance in the app
        /// domain.
        /// </summary>
        internal static ProviderCacheEntry AddCache(Guid ID, Guid ObjectID, cLiamProviderBase Provider)
        {
            ProviderCacheEntry Entry = new ProviderCacheEntry
            {
                ID = ID,
                ObjectID = ObjectID,
                ValidUntil = DateTime.UtcNow + TimeSpan.FromMinutes(15),
                Provider = Provider
            };

            lock (ProviderCacheByID)
            {
                if (ProviderCacheByID.ContainsKey(ID)) ProviderCacheByID[ID] = Entry; else ProviderCacheByID.Add(ID, Entry);
                // If an object ID was cached earlier under a different class ID, only the
                // object-ID key is overwritten; the old entry stays reachable through its old
                // class ID until it expires there.
                if (ProviderCacheByObjectID.ContainsKey(ObjectID)) ProviderCacheByObjectID[ObjectID] = Entry; else ProviderCacheByObjectID.Add(ObjectID, Entry);
            }

            return Entry;
        }

        /// <summary>
        /// Returns a live entry for the class ID, or null. Expiry is lazy: an expired entry is
        /// removed from both dictionaries only by the lookup that finds it, and nothing is purged
        /// in the background.
        /// </summary>
        private static ProviderCacheEntry GetCacheByID(Guid ID)
        {
            lock (ProviderCacheByID)
            {
                if (!ProviderCacheByID.TryGetValue(ID, out ProviderCacheEntry Entry)) return null;
                // Strictly less than, so an entry whose ValidUntil equals the current time still
                // counts as valid; an entry looked up 15 minutes and 1 second after insertion is
                // removed and null is returned.
                if (Entry.ValidUntil < DateTime.UtcNow)
                {
                    ProviderCacheByID.Remove(ID);
                    // Removes the partner key through Entry.ObjectID so the other dictionary does
                    // not keep returning the expired provider.
                    ProviderCacheByObjectID.Remove(Entry.ObjectID);
                    return null;
                }
                return Entry;
            }
        }

        /// <summary>
        /// Mirror of GetCacheByID for the object-ID dictionary, using the same lock object so both
        /// dictionaries change together.
        /// </summary>
        private static ProviderCacheEntry GetCacheByObjectID(Guid ObjectID)
        {
            lock (ProviderCacheByID)
            {
                if (!ProviderCacheByObjectID.TryGetValue(ObjectID, out ProviderCacheEntry Entry)) return null;
                if (Entry.ValidUntil < DateTime.UtcNow)
                {
                    // Removes the partner key through Entry.ID, for the same reason as in
                    // GetCacheByID.
                    ProviderCacheByID.Remove(Entry.ID);
                    ProviderCacheByObjectID.Remove(ObjectID);
                    return null;
                }
                return Entry;
            }
        }

        /// <summary>
        /// Builds cLiamProviderData from the main configuration row, the base row and optional row
        /// sets, then creates the provider for the configured type. The new provider is not cached
        /// here; a caller must pass it to AddCache before getDataProvider can find it. Any
        /// exception, such as the ArgumentException a DataRow throws for a missing column in
        /// dataMain or dataBase, is logged and gives null.
        /// </summary>
        public cLiamProviderBase createProvider(DataRow dataMain, DataRow dataBase, IEnumerable<DataRow> dataAdditional, IEnumerable<DataRow> dataNamingConvention = null, IEnumerable<DataRow> dataCustomTag = null, SecureData secureData = null)
        {
            MethodBase CM = MethodInfo.GetCurrentMethod();
            cLogManager.LogMethodBegin(CM);

            try
            {
                // Held aside so only the "***" placeholder sits in ProviderData while it is
                // serialized for the log; a null secureData gives a null secret.
                string secret = secureData?.Value;

                // GCCDomain is read twice, once for the provider and once for its credential.
                // GroupStrategy and ProviderType are cast from ints, so any number casts to the
                // enum without error and only later code decides whether it is usable.
                cLiamProviderData ProviderData = new cLiamProviderData()
                {
                    Domain = cLIAMHelper.getStringFromObject(dataMain["GCCDomain"], ""),
                    Credential = new cLiamCredential()
                    {
                        Domain = cLIAMHelper.getStringFromObject(dataMain["GCCDomain"], ""),
                        Identification = cLIAMHelper.getStringFromObject(dataBase["Account"], ""),
                        Secret = "***"
                    },
                    RootPath = cLIAMHelper.getStringFromObject(dataMain["GCCTarget"], ""),
                    MaxDepth = cLIAMHelper.getIntFromObject(dataMain["GCCMaxDepth"], 0),
                    GroupFilter = cLIAMHelper.getStringFromObject(dataMain["GCCgroupLDAPFilter"], ""),
                    GroupPath = cLIAMHelper.getStringFromObject(dataMain["GCCgroupOUPath"], ""),
                    GroupStrategy = (eLiamGroupStrategies)cLIAMHelper.getIntFromObject(dataMain["GCCPermissionGroupStrategy"], 0),
                    ProviderType = (eLiamProviderTypes)cLIAMHelper.getIntFromObject(dataMain["GCCtargetType"], 0)
                };

                // Each additional row stores its Value under its Name key; a null row set simply
                // leaves AdditionalConfiguration as it was.
                if (dataAdditional != null)
                    foreach (DataRow additional in dataAdditional)
                    {
                        string Name = cLIAMHelper.getStringFromObject(additional["Name"], "");
                        string Value = cLIAMHelper.getStringFromObject(additional["Value"], "");
                        ProviderData.AdditionalConfiguration[Name] = Value;
                    }

                // Custom tags map each Key to its Name and are in place before
                // CreateProviderInstance calls ReplaceCustomTags.
                if (dataCustomTag != null)
                    foreach (DataRow tag in dataCustomTag)
                    {
                        string Key = cLIAMHelper.getStringFromObject(tag["Key"], "");
                        string Name = cLIAMHelper.getStringFromObject(tag["Name"], "");
                        ProviderData.CustomTags[Key] = Name;
                    }

                if (dataNamingConvention != null)
                    foreach (DataRow naming in dataNamingConvention)
                    {
                        // Usage selects the role and scope. Example: 50 gives Write with Global
                        // scope, 100 gives ADMember with DomainLocal scope, and 210 gives
                        // ExchangeMLOwner with Universal scope.
                        int usage = cLIAMHelper.getIntFromObject(naming["Usage"], 0);
                        // Defaults kept when Usage matches no case, for example 0 or 15: Read with
                        // Unknown scope. Such a row is still added to NamingConventions below.
                        eLiamAccessRoles AccessRole = eLiamAccessRoles.Read;
                        eLiamAccessRoleScopes Scope = eLiamAccessRoleScopes.Unknown;

                        switch (usage)
                        {
                            case -10:
                                AccessRole = eLiamAccessRoles.Traverse;
                                Scope = eLiamAccessRoleScopes.DomainLocal;
                                break;
                            case 10:
                                AccessRole = eLiamAccessRoles.Read;
                                Scope = eLiamAccessRoleScopes.DomainLocal;
                                break;
                            case 20:
                                AccessRole = eLiamAccessRoles.Write;
                                Scope = eLiamAccessRoleScopes.DomainLocal;
                                break;
                            case 30:
                                AccessRole = eLiamAccessRoles.Owner;
                                Scope = eLiamAccessRoleScopes.DomainLocal;
                                break;
                            case 40:
                                AccessRole = eLiamAccessRoles.Read;
                                Scope = eLiamAccessRoleScopes.Global;
                                break;
                            case 50:
                                AccessRole = eLiamAccessRoles.Write;
                                Scope = eLiamAccessRoleScopes.Global;
                                break;
                            case 60:
                                AccessRole = eLiamAccessRoles.Owner;
                                Scope = eLiamAccessRoleScopes.Global;
                                break;
                            case 100:
                                AccessRole = eLiamAccessRoles.ADMember;
                                Scope = eLiamAccessRoleScopes.DomainLocal;
                                break;
                            case 110:
                                AccessRole = eLiamAccessRoles.ADOwner;
                                Scope = eLiamAccessRoleScopes.DomainLocal;
                                break;
                            case 200:
                                AccessRole = eLiamAccessRoles.ExchangeMLMember;
                                Scope = eLiamAccessRoleScopes.Universal;
                                break;
                            case 210:
                                AccessRole = eLiamAccessRoles.ExchangeMLOwner;
                                Scope = eLiamAccessRoleScopes.Universal;
                                break;
                            case 250:
                                AccessRole = eLiamAccessRoles.ExchangeSMBFullAccess;
                                Scope = eLiamAccessRoleScopes.Universal;
                                break;
                            case 260:
                                AccessRole = eLiamAccessRoles.ExchangeSMBSendAs;
                                Scope = eLiamAccessRoleScopes.Universal;
                                break;
                            case 270:
                                AccessRole = eLiamAccessRoles.ExchangeSMBOwner;
                                Scope = eLiamAccessRoleScopes.Universal;
                                break;
                            default:
                                break;

                        }

                        // One convention per row, in row order; rows with the same role and scope
                        // are all added and not merged.
                        ProviderData.NamingConventions.Add(new cLiamNamingConvention()
                        {
                            AccessRole = AccessRole,
                            Scope = Scope,
                            Description = cLIAMHelper.getStringFromObject(naming["Description"], ""),
                            DescriptionTemplate = cLIAMHelper.getStringFromObject(naming["DescriptionTemplate"], ""),
                            Name = cLIAMHelper.getStringFromObject(naming["Name"], ""),
                            NamingTemplate = cLIAMHelper.getStringFromObject(naming["NamingTemplate"], ""),
                            Wildcard = cLIAMHelper.getStringFromObject(naming["Wildcard"], ""),
                        });
                    }

                // Serialized while Secret still holds the placeholder, so the logged JSON carries
                // the masked value; moving the restore above this line would put the real secret
                // into the log.
                string json = Newtonsoft.Json.JsonConvert.SerializeObject(ProviderData, Newtonsoft.Json.Formatting.Indented);
                cLogManager.LogEntry("Provider configuration (sanitized JSON, copy for diagnostics tool):", LogLevels.Info);
                cLogManager.LogEntry(json, LogLevels.Info);

                // The real secret goes in only after logging, just before the provider is
                // constructed.
                ProviderData.Credential.Secret = secret;

                // Each provider receives a new, empty cLiamConfiguration.
                return CreateProviderInstance(new cLiamConfiguration(), ProviderData);
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
                return null;
            }
            finally
            {
                cLogManager.LogMethodEnd(CM);
            }
        }

        /// <summary>
        /// Pure cache lookup: the GUID is tried as a class ID first and then as an object ID, so
        /// either key works. A miss returns null and creates nothing.
        /// </summary>
        public ProviderCacheEntry getDataProvider(Guid ProviderConfigClassID)
        {
            MethodBase CM = MethodInfo.GetCurrentMethod();
            cLogManager.LogMethodBegin(CM);

            try
            {
                // If the class-ID entry has expired it is removed first, and the object-ID lookup
                // then runs with the same GUID.
                ProviderCacheEntry Entry = GetCacheByID(ProviderConfigClassID) ?? GetCacheByObjectID(ProviderConfigClassID);
                if (Entry != null)
                {
                    cLogManager.LogEntry("provider already cached");
                    return Entry;
                }

                return null;
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
                return null;
            }
            finally
            {
                cLogManager.LogMethodEnd(CM);
            }
        }


        /// <summary>
        /// Lists the security groups of a cached provider as SecurityGroupEntry items. An invalid
        /// license gives an empty list with an error set; a missing provider, a null provider
        /// result or an exception gives null with an error set; no groups gives an empty list with
        /// only a warning logged.
        /// </summary>
        public async Task<IEnumerable<SecurityGroupEntry>> getSecurityGroupsFromProvider(Guid ProviderConfigClassID)
        {
            MethodBase CM = MethodInfo.GetCurrentMethod();
            cLogManager.LogMethodBegin(CM);

            try
            {
                ClearOperationError();

                // The license instance is built only on first use; later calls reuse its validity
                // without reading the license row again.
                if (LORDALIX.Matrix42.ServerInfo.cLORDALIXLicenseM42ESM.Instance == null) LoadLicensingInformation();
                if (!LORDALIX.Matrix42.ServerInfo.cLORDALIXLicenseM42ESM.Instance.IsValid)
                {
                    cLogManager.LogEntry($"Error: License not valid", LogLevels.Error);
                    SetOperationError("WF_GET_SECURITYGROUPS_LICENSE_INVALID", "License not valid");
                    return new List<SecurityGroupEntry>();
                }

                ProviderCacheEntry ProviderEntry = this.getDataProvider(ProviderConfigClassID);
                if (ProviderEntry == null)
                {
                    cLogManager.LogEntry($"Could not initialize Provider config class with ID {ProviderConfigClassID}", LogLevels.Warning);
                    SetOperationError("WF_GET_SECURITYGROUPS_PROVIDER_NOT_FOUND", $"Could not initialize Provider config class with ID {ProviderConfigClassID}");
                    return null;
                }

                // The provider's own GroupFilter is passed back to it as the filter argument.
                List<cLiamDataAreaBase> lstSecurityGroups = await ProviderEntry.Provider.getSecurityGroupsAsync(ProviderEntry.Provider.GroupFilter);
                if (lstSecurityGroups == null)
                {
                    SetOperationErrorFromProvider(ProviderEntry.Provider, "WF_GET_SECURITYGROUPS_PROVIDER_CALL_FAILED", "Provider returned null while reading security groups.");
                    return null;
                }
                if (lstSecurityGroups.Count == 0)
                {
                    cLogManager.LogEntry($"No security groups found for Provider config class with ID {ProviderConfigClassID}", LogLevels.Warning);
                    return new List<SecurityGroupEntry>();
                }

                List<SecurityGroupEntry> SGs = new List<SecurityGroupEntry>();
                foreach (cLiamDataAreaBase sg in lstSecurityGroups)
                {
                    // DisplayName takes the group's TechnicalName and TechnicalName takes its UID;
                    // UID and Scope are filled in by type below.
                    SecurityGroupEntry entry = new SecurityGroupEntry
                    {
                        DisplayName = sg.TechnicalName,
                        TechnicalName = sg.UID,
                        TargetType = ((int)sg.Provider.ProviderType).ToString()
                    };

                    // Only these three group types set UID; any other subtype leaves UID and Scope
                    // at their defaults. Both AD cases read the same dn and scope members from two
                    // classes, and Exchange groups set no Scope.
                    switch (sg)
                    {
                        case cLiamAdGroup adGroup:
                            entry.UID = adGroup.dn;
                            entry.Scope = adGroup.scope;
                            break;
                        case cLiamAdGroup2 adGroup:
                            entry.UID = adGroup.dn;
                            entry.Scope = adGroup.scope;
                            break;
                        case cLiamExchangeSecurityGroup exGroup:
                            entry.UID = exGroup.dn;
                            break;
                    }

                    SGs.Add(entry);
                }

                return SGs;
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
                SetOperationError("WF_GET_SECURITYGROUPS_EXCEPTION", E.Message);
                return null;
            }
            finally
            {
                cLogManager.LogMethodEnd(CM);
            }
        }

        /// <summary>
        /// Lists the data areas of a cached provider down to the provider's MaxDepth. Result cases
        /// match getSecurityGroupsFromProvider: an invalid license or no areas give an empty list,
        /// while a missing provider, a null provider result or an exception give null with an error
        /// set.
        /// </summary>
        public async Task<IEnumerable<DataAreaEntry>> getDataAreasFromProvider(Guid ProviderConfigClassID)
        {
            MethodBase CM = MethodInfo.GetCurrentMethod();
            cLogManager.LogMethodBegin(CM);

            try
            {
                ClearOperationError();

                if (LORDALIX.Matrix42.ServerInfo.cLORDALIXLicenseM42ESM.Instance == null) LoadLicensingInformation();
                if (!LORDALIX.Matrix42.ServerInfo.cLORDALIXLicenseM42ESM.Instance.IsValid)
                {
                    cLogManager.LogEntry($"Error: License not valid", LogLevels.Error);
                    SetOperationError("WF_GET_DATAAREAS_LICENSE_INVALID", "License not valid");
                    return new List<DataAreaEntry>();
                }

                ProviderCacheEntry ProviderEntry = this.getDataProvider(ProviderConfigClassID);
                if (ProviderEntry == null)
                {
                    cLogManager.LogEntry($"Could not initialize Provider config class with ID {ProviderConfigClassID}", LogLevels.Warning);
                    SetOperationError("WF_GET_DATAAREAS_PROVIDER_NOT_FOUND", $"Could not initialize Provider config class with ID {ProviderConfigClassID}");
                    return null;
                }

                List<cLiamDataAreaBase> lstDataAreas = await ProviderEntry.Provider.getDataAreasAsync(ProviderEntry.Provider.MaxDepth);
                if (lstDataAreas == null)
                {
                    SetOperationErrorFromProvider(ProviderEntry.Provider, "WF_GET_DATAAREAS_PROVIDER_CALL_FAILED", "Provider returned null while reading data areas.");
                    return null;
                }
                // Count is never negative, so this is the same as checking for zero.
                if (lstDataAreas.Count <= 0)
                {
                    cLogManager.LogEntry($"No data areas found for Provider config class with ID {ProviderConfigClassID}", LogLevels.Warning);
                    return new List<DataAreaEntry>();
                }

                // Each area is projected with as casts that leave null for types that do not
                // match, and the ?? chains below take the first non-null value in the listed
                // order. ToList runs the projection inside the try, so an exception while mapping
                // is caught and reported there.
                return lstDataAreas.Select(DataArea =>
                {
                    cLiamNtfsFolder ntfsFolder = DataArea as cLiamNtfsFolder;
                    cLiamAdGroupAsDataArea adGroupArea = DataArea as cLiamAdGroupAsDataArea;
                    cLiamExchangeSharedMailbox exchangeMailbox = DataArea as cLiamExchangeSharedMailbox;
                    cLiamExchangeDistributionGroup exchangeDistributionGroup = DataArea as cLiamExchangeDistributionGroup;

                    // Owner order: shared mailbox, distribution group, AD group's ManagedBySID,
                    // NTFS folder. A matching type whose owner value is null falls through to the
                    // next candidate, ending at an empty string.
                    string owner = exchangeMailbox?.OwnerGroupIdentifier
                                   ?? exchangeDistributionGroup?.OwnerGroupIdentifier
                                    ?? adGroupArea?.ManagedBySID
                                    ?? ntfsFolder?.OwnerGroupIdentifier
                                    ?? string.Empty;

                    // Unlike the owner chain, an Exchange mailbox or distribution group is chosen
                    // by type, so its value is used even when null; AD group areas use their own
                    // UID and folders their write group. Example: a shared mailbox with a null
                    // FullAccessGroupSid yields Write null, not an empty string.
                    string write = exchangeMailbox != null ? exchangeMailbox.FullAccessGroupSid
                                 : exchangeDistributionGroup != null ? exchangeDistributionGroup.MemberGroupSid
                                 : adGroupArea?.UID ?? ntfsFolder?.WriteGroupIdentifier ?? string.Empty;

                    // Read is the mailbox's SendAsGroupSid or the folder's read group;
                    // distribution groups and AD group areas get an empty string.
                    string read = exchangeMailbox != null ? exchangeMailbox.SendAsGroupSid
                                  : ntfsFolder?.ReadGroupIdentifier ?? string.Empty;

                    // Only NTFS folders carry a traverse group; every other type gets an empty
                    // string.
                    string traverse = ntfsFolder?.TraverseGroupIdentifier ?? string.Empty;

                    // Areas other than folders, and folders with a null CreatedDate, get
                    // DateTime.MinValue in round-trip "o" format instead of an empty string.
                    string createdDate = ntfsFolder?.CreatedDate ?? DateTime.MinValue.ToString("o");
                    string description = (adGroupArea?.Description) ?? string.Empty;

                    // ConfigurationId is the cache entry's ObjectID rather than the GUID passed
                    // in, so it is the same whichever key found the provider.
                    return new DataAreaEntry()
                    {
                        DisplayName = DataArea.DisplayName ?? string.Empty,
                        UID = DataArea.UID,
                        TechnicalName = DataArea.TechnicalName,
                        Description = description,

                        TargetType = ((int)DataArea.Provider.ProviderType).ToString(),
                        ParentUID = DataArea.ParentUID ?? string.Empty,
                        Level = DataArea.Level.ToString(),
                        ConfigurationId = ProviderEntry.ObjectID.ToString(),
                        DataAreaType = DataArea.DataType.ToString(),
                        Owner = owner,
                        Write = write,
                        Read = read,
                        Traverse = traverse,
                        CreatedDate = createdDate
                    };
                }
                ).ToList();
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
                SetOperationError("WF_GET_DATAAREAS_EXCEPTION", E.Message);
                return null;
            }
            finally
            {
                cLogManager.LogMethodEnd(CM);
            }
        }

        /// <summary>
        /// Loads one data area from a composite UID whose first part names the provider
        /// configuration. Any failure, including an unparseable provider part or an uncached
        /// provider, logs a warning and gives null.
        /// </summary>
        private async Task<cLiamDataAreaBase> getDataAreaFromUID(string UID)
        {
            MethodBase CM = MethodInfo.GetCurrentMethod();
            cLogManager.LogMethodBegin(CM);

            try
            {
                // getUidItem returns the provider part and, through ref, may change UID; the value
                // after this call is what gets logged and passed to LoadDataArea.
                string ProviderID = cLIAMHelper.getUidItem(ref UID);
                if (!Guid.TryParse(ProviderID, out Guid ProviderGuid))
                {
                    cLogManager.LogEntry($"No valid Provider config class ID in UID: " + UID, LogLevels.Warning);
                    return null;
                }

                ProviderCacheEntry ProviderEntry = this.getDataProvider(ProviderGuid);
                if (ProviderEntry == null)
                {
                    cLogManager.LogEntry($"Could not initialize Provider config class with ID {ProviderGuid}", LogLevels.Warning);
                    return null;
                }

#pragma warning disable CS0618
                cLiamDataAreaBase DA = await ProviderEntry.Provider.LoadDataArea(UID);
#pragma warning restore CS0618
                if (DA == null)
                {
                    cLogManager.LogEntry($"Could not load data area with UID '{UID}' from provider with ID '{ProviderGuid}'", LogLevels.Warning);
                    return null;
                }

                return DA;
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
                return null;
            }
            finally
            {
                cLogManager.LogMethodEnd(CM);
            }
        }

        /// <summary>
        /// Pairs a loaded data area with the configuration ID it was loaded through.
        /// </summary>
        internal class cGetDataAreaResult
        {
            internal cLiamDataAreaBase dataArea;
            internal Guid configId;
        }

        /// <summary>
        /// Resolves a data-area object to its LIAM area in three steps: read the configuration ID
        /// from the data-area fragment, find that provider in the cache, then load the area by its
        /// technicalName value. A failure at any step logs and gives null; this method checks no
        /// license.
        /// </summary>
        private async Task<cGetDataAreaResult> getDataAreaFromId(Guid DataAreaClassID)
        {
            MethodBase CM = MethodInfo.GetCurrentMethod();
            cLogManager.LogMethodBegin(CM);

            try
            {
                Guid ConfigID = dataProvider.GetFragmentValue<Guid>(cLIAMM42BaseActivity.constFragmentNameDataAreaMain, DataAreaClassID, "DataAreaConfiguration");
                // Guid.Empty is treated as "no configuration set" and ends the lookup.
                if (ConfigID == Guid.Empty)
                {
                    cLogManager.LogEntry("DataAreaConfiguration value not found.", LogLevels.Warning);
                    return null;
                }
                cLogManager.LogEntry($"Config provider class ID: {ConfigID}");
                // Only the cache is consulted, so an existing configuration whose provider was
                // never added, or has expired, still ends here with null.
                ProviderCacheEntry ConfigProviderEntry = this.getDataProvider(ConfigID);
                if (ConfigProviderEntry == null)
                {
                    cLogManager.LogEntry($"Could not load Config Provider from cache with ID: {ConfigID}");
                    return null;
                }
                string UID = dataProvider.GetFragmentValue<string>(cLIAMM42BaseActivity.constFragmentNameDataAreaMain, DataAreaClassID, "technicalName");

                cLogManager.LogEntry("Data area UID: " + UID);
#pragma warning disable CS0618
                cLiamDataAreaBase DA = await ConfigProviderEntry.Provider.LoadDataArea(UID);
#pragma warning restore CS0618
                if (DA == null)
                {
                    cLogManager.LogEntry("Could not found LIAM data area with UID: " + UID);
                    return null;
                }

                return new cGetDataAreaResult() { dataArea = DA, configId = ConfigID };
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
                return null;
            }
            finally
            {
                cLogManager.LogMethodEnd(CM);
            }
        }

        /// <summary>
        /// Repeats the lookup steps of getDataAreaFromId inline, then asks the area for its owners.
        /// An invalid license gives an empty list and every other failure gives null; unlike the
        /// list readers, it records no error code or message.
        /// </summary>
        public async Task<List<cLiamUserInfo>> getOwnerInfosFromDataArea(Guid DataAreaClassID)
        {
            MethodBase CM = MethodInfo.GetCurrentMethod();
            cLogManager.LogMethodBegin(CM);

            try
            {
                if (LORDALIX.Matrix42.ServerInfo.cLORDALIXLicenseM42ESM.Instance == null) LoadLicensingInformation();
                if (!LORDALIX.Matrix42.ServerInfo.cLORDALIXLicenseM42ESM.Instance.IsValid)
                {
                    cLogManager.LogEntry($"Error: License not valid", LogLevels.Error);
                    return new List<cLiamUserInfo>();
                }

                Guid ConfigID = dataProvider.GetFragmentValue<Guid>(cLIAMM42BaseActivity.constFragmentNameDataAreaMain, DataAreaClassID, "DataAreaConfiguration");
                if (ConfigID == Guid.Empty)
                {
                    cLogManager.LogEntry($"DataAreaConfiguration value not found.", LogLevels.Warning);
                    return null;
                }
                cLogManager.LogEntry($"Config provider class ID: {ConfigID}");
                ProviderCacheEntry ConfigProviderEntry = this.getDataProvider(ConfigID);
                if (ConfigProviderEntry == null)
                {
                    cLogManager.LogEntry($"Could not load Config Provider from cache with ID: {ConfigID}");
                    return null;
                }
                string UID = dataProvider.GetFragmentValue<string>(cLIAMM42BaseActivity.constFragmentNameDataAreaMain, DataAreaClassID, "technicalName");

                cLogManager.LogEntry("Data area UID: " + UID);
#pragma warning disable CS0618
                cLiamDataAreaBase DA = await ConfigProviderEntry.Provider.LoadDataArea(UID);
#pragma warning restore CS0618
                if (DA == null)
                {
                    cLogManager.LogEntry("Could not found LIAM data area with UID: " + UID);
                    return null;
                }

                // A null owner list is a failure, while an empty list is returned as a valid
                // result with a count of 0 logged.
                List<cLiamUserInfo> lstOwners = await DA.GetOwnersAsync();
                if (lstOwners == null)
                {
                    cLogManager.LogEntry($"Error getting owners of data area with UID: {UID}", LogLevels.Warning);
                    return null;
                }

                cLogManager.LogEntry($"Number of owners: {lstOwners.Count}");

                return lstOwners;
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
                return null;
            }
            finally
            {
                cLogManager.LogMethodEnd(CM);
            }
        }

        /// <summary>
        /// Turns LIAM users into person IDs: for each UPN find the AD accounts, take each account's
        /// Owner, read that user's ID and object ID, and keep the ID only when the State in the
        /// common fragment is 2023. Users without a UPN are skipped, and a user matching several
        /// accounts can add the same ID more than once. A null Users list throws inside the try and
        /// gives null.
        /// </summary>
        internal List<Guid> getPersonsFromUsers(List<cLiamUserInfo> Users)
        {
            MethodBase CM = MethodInfo.GetCurrentMethod();
            cLogManager.LogMethodBegin(CM);

            try
            {
                List<Guid> Persons = new List<Guid>();
                foreach (cLiamUserInfo User in Users)
                {
                    if (string.IsNullOrEmpty(User.UserPrincipalName))
                    {
                        continue;
                    }

                    List<string> UPNs = new List<string>();
                    UPNs.Add(User.UserPrincipalName);
                    // The filter is built by AsqlHelper.BuildInCondition from a one-item list
                    // rather than by joining strings.
                    string AsqlFilter = AsqlHelper.BuildInCondition("UserPrincipalName", UPNs);
                    cLogManager.LogEntry($"ASql Filter: {AsqlFilter}");
                    // The object ID is selected under the alias Id but read below as "ID"; DataRow
                    // column lookup by name falls back to a case-insensitive match, so both refer
                    // to the same column.
                    DataRow[] UPNrows = dataProvider.GetDataList(constFragmentNameAccountAd, "[Expression-ObjectID] as Id, UserPrincipalName", AsqlFilter);
                    if (UPNrows == null)
                    {
                        cLogManager.LogEntry($"no rows in account entry list found with UserPrincipalName='{User.UserPrincipalName}'", LogLevels.Warning);
                        return null;
                    }
                    cLogManager.LogEntry($"ASql Filter: {AsqlFilter}");

                    foreach (DataRow UPNrow in UPNrows)
                    {

                        Guid EOID = cLIAMHelper.getGuidFromObject(UPNrow["ID"]);
                        // Rows without an object ID are skipped so the remaining accounts are
                        // still checked.
                        if (EOID == Guid.Empty)
                        {
                            cLogManager.LogEntry($"no expression object id found for AccountAd entry", LogLevels.Warning);
                            continue;
                        }

                        // Only the first matching base row is used for the Owner.
                        DataRow[] EOIDrows = dataProvider.GetDataList(constFragmentNameAccountBase, "Owner", AsqlHelper.BuildInCondition("[Expression-ObjectID]", new Guid[] { EOID }));
                        if (EOIDrows == null || EOIDrows.Length == 0)
                        {
                            cLogManager.LogEntry($"account class base fragment not found, ObjectId={EOID}");
                            continue;
                        }

                        Guid OwnerID = cLIAMHelper.getGuidFromObject(EOIDrows[0]["Owner"]);
                        if (OwnerID == Guid.Empty)
                        {
                            cLogManager.LogEntry($"Could not get Owner ID for account class base: ObjectId={EOID}");
                            continue;
                        }

                        // Both values are read by OwnerID: UserID is what gets returned, and
                        // EOIDuserBase keys the State lookup below.
                        Guid UserID = dataProvider.GetFragmentValue<Guid>(constFragmentNameUserBase, OwnerID, "ID");
                        Guid EOIDuserBase = dataProvider.GetFragmentValue<Guid>(constFragmentNameUserBase, OwnerID, "Expression-ObjectID");

                        DataRow[] EOIDuserBaseRows = dataProvider.GetDataList(constFragmentNameCommon, "State", AsqlHelper.BuildInCondition("[Expression-ObjectID]", new Guid[] { EOIDuserBase }));
                        if (EOIDuserBaseRows == null || EOIDuserBaseRows.Length == 0)
                        {
                            cLogManager.LogEntry($"account class base fragment not found: ObjectId={EOID}");
                            continue;
                        }

                        int state = cLIAMHelper.getIntFromObject(EOIDuserBaseRows[0]["State"], 0);

                        cLogManager.LogEntry($"User found: ID={UserID}, ObjectID={EOIDuserBase}, State={state}");

                        // 2023 is the only accepted State value; any other value, including the
                        // default 0 used for a missing column, drops the user with a log entry.
                        if (state == 2023) Persons.Add(UserID); else cLogManager.LogEntry("User is not active");
                    }
                }

                return Persons;
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
                return null;
            }
            finally
            {
                cLogManager.LogMethodEnd(CM);
            }
        }

        /// <summary>
        /// Grants AccessType to a person's account on a data area. A non-empty AccoundId is used
        /// directly; otherwise the person's PrimaryAccount is read. The account's object ID leads
        /// to the AD account's UserPrincipalName, which is sent as both EMail and
        /// UserPrincipalName. An invalid license returns a result with Valid false, and every other
        /// failure returns null.
        /// </summary>
        public async Task<cLiamPermissionResult> grantPermission(Guid DataAreaId, Guid PersonId, int AccessType, Guid AccoundId)
        {
            MethodBase CM = MethodInfo.GetCurrentMethod();
            cLogManager.LogMethodBegin(CM);

            try
            {
                if (LORDALIX.Matrix42.ServerInfo.cLORDALIXLicenseM42ESM.Instance == null) LoadLicensingInformation();
                if (!LORDALIX.Matrix42.ServerInfo.cLORDALIXLicenseM42ESM.Instance.IsValid)
                {
                    cLogManager.LogEntry($"Error: License not valid", LogLevels.Error);
                    return new cLiamPermissionResult()
                    {
                        Valid = false
                    };
                }

                cGetDataAreaResult DA = await this.getDataAreaFromId(DataAreaId);
                // A null here covers every failure inside getDataAreaFromId, which has already
                // logged the cause.
                if (DA == null) return null;

                Guid myAccountId;
                if (AccoundId != Guid.Empty )
                {
                    myAccountId = AccoundId;
                }
                else
                {
                    myAccountId = dataProvider.GetFragmentValue<Guid>(cLIAMM42BaseActivity.constFragmentNameUserBase, PersonId, "PrimaryAccount");
                    if (myAccountId == Guid.Empty)
                    {
                        cLogManager.LogEntry("Account value not found.", LogLevels.Warning);
                        return null;
                    }
                    cLogManager.LogEntry($"Account class ID: {myAccountId}");
                }

                Guid accountEoid = dataProvider.GetFragmentValue<Guid>(cLIAMM42BaseActivity.constFragmentNameAccountBase, myAccountId, "Expression-ObjectId");
                if (accountEoid == Guid.Empty)
                {
                    cLogManager.LogEntry("Account EOID value not found.", LogLevels.Warning);
                    return null;
                }
                cLogManager.LogEntry($"Account EOID: {accountEoid}");
                // The UPN is read with GetFragmentValue keyed by the account object ID, unlike
                // revokePermission, which runs a filtered list query.
                string UPN = dataProvider.GetFragmentValue<string>(cLIAMM42BaseActivity.constFragmentNameAccountAd, accountEoid, "UserPrincipalName");
                if (String.IsNullOrEmpty(UPN))
                {
                    cLogManager.LogEntry($"no UserPrincipalName found for AccountAd entry", LogLevels.Warning);
                    return null;
                }
                cLiamUserInfo User = new cLiamUserInfo()
                {
                    EMail = UPN,
                    UserPrincipalName = UPN
                };

                // AccessType is cast straight to eLiamAccessRoles, so the int must match that
                // enum's numeric values, not the Usage codes mapped in createProvider.
                return await DA.dataArea.GrantPermissionAsync(User, (eLiamAccessRoles)AccessType);
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
                return null;
            }
            finally
            {
                cLogManager.LogMethodEnd(CM);
            }
        }
        /// <summary>
        /// Works only with a cached Exchange provider; any other provider type logs a warning and
        /// returns false. Success means the manager returned a non-null result; its code and
        /// message on failure are only logged, not stored in the error fields.
        /// </summary>
        public bool createDistributionGroup(Guid ProviderConfigClassID, string name, string alias, string displayName = null, string primarySmtpAddress = null)
        {
            MethodBase CM = MethodInfo.GetCurrentMethod();
            cLogManager.LogMethodBegin(CM);

            try
            {
                if (LORDALIX.Matrix42.ServerInfo.cLORDALIXLicenseM42ESM.Instance == null) LoadLicensingInformation();
                if (!LORDALIX.Matrix42.ServerInfo.cLORDALIXLicenseM42ESM.Instance.IsValid)
                {
                    cLogManager.LogEntry($"Error: License not valid", LogLevels.Error);
                    return false;
                }

                // get configuration
                ProviderCacheEntry ProviderEntry = this.getDataProvider(ProviderConfigClassID);
                if (ProviderEntry == null)
                {
                    cLogManager.LogEntry($"Could not initialize Provider config class with ID {ProviderConfigClassID}", LogLevels.Warning);
                    return false;
                }

                if (ProviderEntry.Provider is LORDALIX.LIAM.cLiamProviderExchange exch)
                {
                    // Omitted displayName and primarySmtpAddress are passed on as null. On success
                    // Item1 is logged as the object GUID and the count of Item2 as the number of
                    // groups, with 0 when Item2 is null.
                    var result = exch.exchangeManager.CreateDistributionGroupWithOwnershipGroups(
                        name, alias, displayName, primarySmtpAddress, out string code, out string message);
                    if (result == null)
                    {
                        cLogManager.LogEntry($"createDistributionGroup failed [{code}] {message}", LogLevels.Error);
                        return false;
                    }
                    cLogManager.LogEntry($"createDistributionGroup succeeded. ObjectGuid='{result.Item1}', GroupCount='{result.Item2?.Count ?? 0}'", LogLevels.Info);
                    return true;
                }
                cLogManager.LogEntry($"Provider is not a cLiamProviderExchange, but " + ProviderEntry.Provider.GetType().Name, LogLevels.Warning);
                return false;
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
                return false;
            }
            finally
            {
                cLogManager.LogMethodEnd(CM);
            }
        }

        /// <summary>
        /// Same flow as createDistributionGroup but creates a shared mailbox; only a cached
        /// Exchange provider proceeds, and false covers an invalid license, a missing or
        /// non-Exchange provider, a null manager result and an exception.
        /// </summary>
        public bool createSharedMailbox(Guid ProviderConfigClassID, string name, string alias, string displayName = null, string primarySmtpAddress = null)
        {
            MethodBase CM = MethodInfo.GetCurrentMethod();
            cLogManager.LogMethodBegin(CM);

            try
            {
                if (LORDALIX.Matrix42.ServerInfo.cLORDALIXLicenseM42ESM.Instance == null) LoadLicensingInformation();
                if (!LORDALIX.Matrix42.ServerInfo.cLORDALIXLicenseM42ESM.Instance.IsValid)
                {
                    cLogManager.LogEntry($"Error: License not valid", LogLevels.Error);
                    return false;
                }

                // get configuration
                ProviderCacheEntry ProviderEntry = this.getDataProvider(ProviderConfigClassID);
                if (ProviderEntry == null)
                {
                    cLogManager.LogEntry($"Could not initialize Provider config class with ID {ProviderConfigClassID}", LogLevels.Warning);
                    return false;
                }

                if (ProviderEntry.Provider is LORDALIX.LIAM.cLiamProviderExchange exch)
                {
                    var result = exch.exchangeManager.CreateSharedMailboxWithOwnershipGroups(
                        name, alias, displayName, primarySmtpAddress, out string code, out string message);
                    if (result == null)
                    {
                        cLogManager.LogEntry($"createSharedMailbox failed [{code}] {message}", LogLevels.Error);
                        return false;
                    }
                    cLogManager.LogEntry($"createSharedMailbox succeeded. ObjectGuid='{result.Item1}', GroupCount='{result.Item2?.Count ?? 0}'", LogLevels.Info);
                    return true;
                }
                cLogManager.LogEntry($"Provider is not a cLiamProviderExchange, but " + ProviderEntry.Provider.GetType().Name, LogLevels.Warning);
                return false;
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
                return false;
            }
            finally
            {
                cLogManager.LogMethodEnd(CM);
            }
        }

        /// <summary>
        /// Delegates to a cached Teams provider and returns its result. Null is returned for an
        /// invalid license, a missing provider, a provider of another type or an exception, so the
        /// result alone does not say which of these happened.
        /// </summary>
        public async Task<LORDALIX.MsGraph.cMsGraphResultBase> cloneTeam(Guid ProviderConfigClassID, string teamId, string name, string description, int visibility, int partsToClone, string additionalMembers, string additionalOwners)
        {
            MethodBase CM = MethodInfo.GetCurrentMethod();
            cLogManager.LogMethodBegin(CM);

            try
            {
                if (LORDALIX.Matrix42.ServerInfo.cLORDALIXLicenseM42ESM.Instance == null) LoadLicensingInformation();
                if (!LORDALIX.Matrix42.ServerInfo.cLORDALIXLicenseM42ESM.Instance.IsValid)
                {
                    cLogManager.LogEntry($"Error: License not valid", LogLevels.Error);
                    return null;
                }

                // get configuration
                ProviderCacheEntry ProviderEntry = this.getDataProvider(ProviderConfigClassID);
                if (ProviderEntry == null)
                {
                    cLogManager.LogEntry($"Could not initialize Provider config class with ID {ProviderConfigClassID}", LogLevels.Warning);
                    return null;
                }

                if (ProviderEntry.Provider is LORDALIX.LIAM.cLiamProviderMsTeams msTeamsProvider)
                {
                    return await msTeamsProvider.cloneTeam(teamId, name, description, visibility, partsToClone, additionalMembers, additionalOwners);
                }
                return null;
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
                return null;
            }
            finally
            {
                cLogManager.LogMethodEnd(CM);
            }
        }

        /// <summary>
        /// Mirrors grantPermission but returns false on every failure, including an invalid
        /// license, and gets the UPN through a filtered list query on the AD account fragment
        /// instead of a direct fragment read.
        /// </summary>
        public async Task<bool> revokePermission(Guid DataAreaId, Guid PersonId, int AccessType, Guid AccoundId)
        {
            MethodBase CM = MethodInfo.GetCurrentMethod();
            cLogManager.LogMethodBegin(CM);

            try
            {
                if (LORDALIX.Matrix42.ServerInfo.cLORDALIXLicenseM42ESM.Instance == null) LoadLicensingInformation();
                if (!LORDALIX.Matrix42.ServerInfo.cLORDALIXLicenseM42ESM.Instance.IsValid)
                {
                    cLogManager.LogEntry($"Error: License not valid", LogLevels.Error);
                    return false;
                }

                cGetDataAreaResult DA = await this.getDataAreaFromId(DataAreaId);
                if (DA == null) return false;

                Guid myAccountId;
                if (AccoundId != Guid.Empty)
                {
                    myAccountId = AccoundId;
                }
                else
                {
                    myAccountId = dataProvider.GetFragmentValue<Guid>(cLIAMM42BaseActivity.constFragmentNameUserBase, PersonId, "PrimaryAccount");
                    if (myAccountId == Guid.Empty)
                    {
                        cLogManager.LogEntry("Account value not found.", LogLevels.Warning);
                        return false;
                    }
                    cLogManager.LogEntry($"Account class ID: {myAccountId}");
                }
                Guid accountEoid = dataProvider.GetFragmentValue<Guid>(cLIAMM42BaseActivity.constFragmentNameAccountBase, myAccountId, "Expression-ObjectId");
                if (accountEoid == Guid.Empty)
                {
                    cLogManager.LogEntry("Account EOID value not found.", LogLevels.Warning);
                    return false;
                }
                cLogManager.LogEntry($"Account EOID: {accountEoid}");

                DataRow[] Rows = dataProvider.GetDataList(constFragmentNameAccountAd, "UserPrincipalName", $"[Expression-ObjectId]='{accountEoid}'");
                if (Rows == null)
                {
                    cLogManager.LogEntry($"no ad account entry list found with eoid='{accountEoid}'", LogLevels.Warning);
                    return false;
                }

                if (Rows == null || Rows.Length == 0)
                {
                    cLogManager.LogEntry($"no rows in account entry list found with eoid='{accountEoid}'", LogLevels.Warning);
                    return false;
                }
                // Only the first returned row is used when several accounts share the object ID.
                string UPN = cLIAMHelper.getStringFromObject(Rows[0]["UserPrincipalName"], "");
                if (String.IsNullOrEmpty(UPN))
                {
                    cLogManager.LogEntry($"no UserPrincipalName found for AccountAd entry", LogLevels.Warning);
                    return false;
                }
                cLiamUserInfo User = new cLiamUserInfo()
                {
                    EMail= UPN,
                    UserPrincipalName = UPN
                };

                // AccessType is cast to eLiamAccessRoles as in grantPermission, and the bool from
                // RevokePermissionAsync is returned unchanged.
                return await DA.dataArea.RevokePermissionAsync(User, (eLiamAccessRoles)AccessType);
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
                return false;
            }
            finally
            {
                cLogManager.LogMethodEnd(CM);
            }
        }

    }
}
