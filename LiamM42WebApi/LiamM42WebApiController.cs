/*
 * Exposes the data-area provider API: license checks, provider set-up from stored configuration
 * fragments, queries and permission changes against those providers, and a CSV export of service
 * bookings. Most endpoints first call LoadLicensingInformation and then obtain a provider through
 * getDataProvider. getDataProvider reads the configuration fragments (TryLoadProviderFragments),
 * turns them into provider data (buildProviderData), creates the provider, logs it on and keeps it
 * in a static cache that lasts 15 minutes. Data areas are resolved either from a stored data-area
 * fragment (getDataAreaFromId) or from a "provider | path" UID string (getDataAreaFromUID).
 * Persons are mapped to and from user principal names through account fragments.
 */
using LORDALIX.Licensing;
using LORDALIX.Logging;
using LORDALIX.Matrix42.ServerInfo;
using Matrix42.Common;
using Matrix42.Pandora.Contracts;
using Matrix42.Pandora.Contracts.Action;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using System.Runtime.Remoting.Services;
using System.Threading.Tasks;
using System.Web.Http;
using System.Xml;
using update4u.SPS.DataLayer;
using update4u.SPS.DataLayer.Command;
using update4u.SPS.DataLayer.Transaction;
using update4u.SPS.Security;
using static System.Net.Mime.MediaTypeNames;

namespace LORDALIX.LIAM
{
    /// <summary>
    /// Every route below is relative to this prefix. The caches, the initialization flag and the
    /// license singleton are static, so they are shared by every controller instance Web API
    /// creates and live for the lifetime of the process.
    /// </summary>
    [RoutePrefix("api/LORDALIXLiamWebApi")]
    public class LiamM42WebApiController : ApiController
    {
        /// <summary>
        /// Passed to the license object's constructor in LoadLicensingInformation, so the loaded
        /// license is bound to this product GUID.
        /// </summary>
        public const string LiamProductGuid = "28757DE2-690F-4D3B-9AB7-4AB7FB630901";

        /// <summary>
        /// The fragment class names below are turned into class IDs at runtime with
        /// SPSDataEngineSchemaReader.ClassGetIDFromName. Changing a value changes which data-layer
        /// class is queried. This one is used by getLicensedModules to read module Id/Value rows.
        /// </summary>
        public const string constFragmentNameDataAreaTargetPickupType = "LORDALIX_DataAreaTargetPickupType";
        /// <summary>
        /// Data-area fragment class read by getDataAreaFromId. It supplies the
        /// DataAreaConfiguration, technicalName and Owner.uniqueID columns.
        /// </summary>
        public const string constFragmentNameDataAreaMain = "LORDALIX_DataAreaClassBase";
        /// <summary>
        /// Main provider configuration class. TryLoadProviderFragments loads it by fragment ID.
        /// initializeDataProviderByObjectID also uses it as the key into SPSObject.ClassTable, so
        /// it must match the class table name exactly.
        /// </summary>
        public const string constFragmentNameConfigProviderMain = "LORDALIX_GCC_DataArea_Collector";
        public const string constFragmentNameAddonConfigClassBase = "LORDALIX_AddonConfigClassBase";
        /// <summary>
        /// Base configuration class that holds the Account and Password columns read by
        /// buildProviderData. A configuration without a row here cannot be loaded.
        /// </summary>
        public const string constFragmentNameConfigProviderBase = "SPSGenericConnectorConfigurationClassBase";
        /// <summary>
        /// Holds free-form Name/Value pairs that buildProviderData copies into
        /// AdditionalConfiguration.
        /// </summary>
        public const string constFragmentNameConfigProviderAdditionalAttributes = "LORDALIX_GCC_DataArea_Collector_AdditionalAttributes";
        /// <summary>
        /// Holds Key/Name rows that become the provider's CustomTags. CreateProviderInstance
        /// substitutes these tags before it builds a provider.
        /// </summary>
        public const string constFragmentNameCustomTagBase = "LORDALIX_DataAreaCustomTagClassBase";
        public const string constFragmentNameNamingConvention = "LORDALIX_LIAMNamingConvention";
        /// <summary>
        /// Naming-convention assignments whose Usage code buildProviderData maps to an access role
        /// and scope.
        /// </summary>
        public const string constFragmentNameConfigNamingConvention = "LORDALIX_LIAMConfigNamingConvention";

        /// <summary>
        /// A type name rather than a class name. initializeDataProviderByObjectID resolves it with
        /// TypeGetIDFromName to load a whole object with all of its class tables.
        /// </summary>
        public const string constTypeNameConfigProvider = "LORDALIX_GCC_DataAreaCollectorType";

        /// <summary>
        /// Account, user and common classes used to walk from a user principal name to a person and
        /// back (getPersonsFromUsers, GetUserPrincipalName).
        /// </summary>
        public const string constFragmentNameAccountAd = "SPSAccountClassAD";
        public const string constFragmentNameAccountBase = "SPSAccountClassBase";
        public const string constFragmentNameUserBase = "SPSUserClassBase";
        public const string constFragmentNameCommon = "SPSCommonClassBase";

        public const string constFragmentNameSVCServiceBookingClassBase = "SVCServiceBookingClassBase";

        /// <summary>
        /// SQL prefix that ends in "where ". getCSVBookingData appends a parameterised IN condition
        /// on the data area's object ID. Its column aliases become the CSV header. ID_noexport is
        /// read for the file name but dropped from the output because its name ends in _noexport. A
        /// booking can produce several rows when more than one data area matches through Read,
        /// Write or Owner. The self-join on InstallationBooking supplies the deprovisioning date.
        /// </summary>
        public const string sqlCSVBookingData = @"
select 
    da.technicalName as TechnicalName,                  -- TechnicalName
    s.Name as ServiceName,             -- ServiceName
    u.LastName + ', ' + u.FirstName as ConsumerName, -- ConsumerName
	a.NBAccountName as AccountName,
    s.ArticleID,                       -- ArticleID
    o.TicketNumber as OrderNumber,     -- OrderNumber
    b.BookingID,                       -- BookingID
    b.ProvisionedDate,                 -- ProvisionedDate
    da.ID as ID_noexport,               -- Technisch notwendig, wird aber nicht exportiert
	b.Uninstalled as Deprovisioned,
	bu.ProvisionedDate as DeProvisioningDate
from SVCServiceBookingClassBase b WITH (NOLOCK)
left join SPSSelfServiceOrderItemClassBase o WITH (NOLOCK) on o.ID = b.[Order]
left join SVCServiceBookingClassBase bu on bu.InstallationBooking = b.ID
left join SPSArticleClassBase s WITH (NOLOCK) on b.[Service] = s.ID
left join SPSCommonClassBase sf WITH (NOLOCK) on s.ServiceForm = sf.ID
left join LORDALIX_DataAreaServiceConfigurationClassBase sc WITH (NOLOCK) on sc.[Expression-ObjectID] = sf.[Expression-ObjectID]
left join LORDALIX_DataAreaSecurityGroupClassBase sg WITH (NOLOCK) on sc.SecurityGroup = sg.ID
left join LORDALIX_DataAreaClassBase da WITH (NOLOCK) on (da.[Read] = sg.ID OR da.Write = sg.ID OR da.[Owner] = sg.ID)
left join SPSUserClassBase u WITH (NOLOCK) on b.Consumer = u.ID
left join SPSTargetingClassTarget t on b.[Target] = t.ID
left join SPSAccountClassAD a on a.[Expression-ObjectID] = t.[Expression-ObjectID]
where ";

        /// <summary>
        /// Both dictionaries reference the same ProviderCacheEntry objects, one keyed by
        /// configuration class ID and one by configuration object ID. Every read and write of
        /// either dictionary happens under lock(ProviderCacheByID), so the two stay consistent.
        /// </summary>
        private static readonly Dictionary<Guid, ProviderCacheEntry> ProviderCacheByID = new Dictionary<Guid, ProviderCacheEntry>();
        private static readonly Dictionary<Guid, ProviderCacheEntry> ProviderCacheByObjectID = new Dictionary<Guid, ProviderCacheEntry>();
        /// <summary>
        /// Set once, after logging has been configured in Initialize. Later requests then skip
        /// setting up the logger.
        /// </summary>
        public static bool IsInitialized { get; private set; } = false;
        static readonly object initLock = new object();

        /// <summary>
        /// Runs for every request. The logging set-up inside it runs only once per process because
        /// of the double-checked flag. Any exception is swallowed, so a logging failure never fails
        /// the request. In that case IsInitialized stays false and the next request tries again.
        /// </summary>
        protected override void Initialize(System.Web.Http.Controllers.HttpControllerContext controllerContext)
        {
            base.Initialize(controllerContext);

            try
            {
                // Unlocked fast path: after the first successful set-up, requests return here
                // without taking the lock.
                if (IsInitialized)
                    return;

                lock (initLock)
                {
                    // Checked again under the lock, because another request may have finished
                    // set-up while this one was waiting.
                    if (IsInitialized)
                        return;

                    Assembly myAssembly = System.Reflection.Assembly.GetExecutingAssembly();
                    // The log manager has to exist before the LogMethodBegin call below. Moving
                    // logging calls above this line would log before the logger is created.
                    cLogManagerFile.CreateInstance(true
                                                , myAssembly
                                                );
                    MethodBase M = MethodBase.GetCurrentMethod();
                    cLogManager.LogMethodBegin(M);

                    cLogManager.DefaultLogger.LogAssemblyInfo(myAssembly, LogLevels.Info);

                    // Set before LogMethodEnd. If that final call throws, the catch still leaves
                    // the controller marked as initialized.
                    IsInitialized = true;

                    cLogManager.LogMethodEnd(M);
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns whether the license singleton is valid, creating and loading it first when none
        /// exists. With force=true the singleton is discarded and rebuilt from the database. Almost
        /// every endpoint calls this first and returns an empty or negative result when it yields
        /// false.
        /// </summary>
        [HttpGet]
        [Route("loadLicense")]
        public bool LoadLicensingInformation(bool force = false)
        {
            if (force)
                cLORDALIXLicenseM42ESM.Instance = null;

            if (cLORDALIXLicenseM42ESM.Instance == null)
            {
                // The new object is not assigned here. The lines below read
                // cLORDALIXLicenseM42ESM.Instance, so they rely on the constructor registering
                // itself as the instance.
                new cLORDALIXLicenseM42ESM(new Guid(LiamProductGuid));
                // load license string from database
                string LicenseString = getLicenseString();
                // When no license string is stored, the instance stays unloaded and its IsValid
                // value is returned as it is.
                if (!String.IsNullOrEmpty(LicenseString))
                    cLORDALIXLicenseM42ESM.Instance.LoadFromString(LicenseString);
            }

            return cLORDALIXLicenseM42ESM.Instance.IsValid;
        }
        
        /// <summary>
        /// Reads the license text from the first addon-config row whose
        /// UsedInTypeLORDALIX_LIAMConfigurationType is set. It returns null when no row exists or
        /// on any exception, which makes LoadLicensingInformation skip LoadFromString.
        /// </summary>
        private string getLicenseString()
        {
            MethodBase CM = MethodBase.GetCurrentMethod();
            cLogManager.LogMethodBegin(CM);
            try
            {
                Guid classID = SPSDataEngineSchemaReader.ClassGetIDFromName(constFragmentNameAddonConfigClassBase);
                cLogManager.LogEntry(string.Format("Addon Config class ID: {0}", classID), LogLevels.Debug);

                var tblAddonConfig = FragmentRequestBase.SimpleLoad(classID, "license", "UsedInTypeLORDALIX_LIAMConfigurationType is not null");
                if (tblAddonConfig?.Rows == null || tblAddonConfig.Rows.Count <= 0)
                {
                    cLogManager.LogEntry(string.Format("Addon Config fragment not found: ClassID={0}", classID), LogLevels.Debug);
                    return null;
                }

                // Only the first row is used, even if several addon configurations match the
                // filter. A DBNull value becomes an empty string.
                string LicenseString = tblAddonConfig.Rows[0]["license"].getStringFromObject("");

                cLogManager.LogEntry("Addon Config license: " + LicenseString, LogLevels.Debug);

                return LicenseString;
            }
            catch (Exception ex)
            {
                cLogManager.LogException(ex);
                return null;
            }
            finally
            {
                cLogManager.LogMethodEnd(CM);
            }
        }

        /// <summary>
        /// Takes the selected data-area object IDs from the action payload, runs the booking query
        /// for them, and returns the rows as a semicolon-separated UTF-8 CSV attachment. It returns
        /// 400 when there are no IDs and 500 on any exception. The file name includes the service
        /// name only when all rows belong to one data area.
        /// </summary>
        [System.Web.Http.HttpPost]
        [Route("getCSVBookingData")]
        public HttpResponseMessage getCSVBookingData(ActionExecuteData actionExecuteData)
        {
            MethodBase CM = MethodBase.GetCurrentMethod();
            cLogManager.LogMethodBegin(CM);
            StringBuilder csvBuilder = new StringBuilder();
            string sService = String.Empty;
            System.Collections.Generic.HashSet<Guid> hsObjectID = new System.Collections.Generic.HashSet<Guid>();
            try 
            { 
                // A null payload, null Objects or an empty Objects array all return 400 before any
                // database work.
                if (actionExecuteData?.Objects == null || actionExecuteData.Objects.Length == 0)
                {
                    return new HttpResponseMessage(HttpStatusCode.BadRequest)
                    {
                        Content = new StringContent("Keine ObjectIds übergeben.")
                    };
                }

                // Object IDs from all entries are flattened into one list. Entries with null
                // ObjectIds are skipped, and duplicates are kept (they only repeat an IN value).
                var dataAreaIds = new List<Guid>();
                foreach (var entry in actionExecuteData.Objects)
                {
                    if (entry.ObjectIds != null)
                    {
                        dataAreaIds.AddRange(entry.ObjectIds);
                    }
                }
                if (dataAreaIds.Count == 0)
                {
                    return new HttpResponseMessage(HttpStatusCode.BadRequest)
                    {
                        Content = new StringContent("Keine gültigen ObjectIds gefunden.")
                    };
                }

                // One SQL parameter is created per ID so that the IDs are bound as values, not
                // concatenated into the statement. For three IDs the condition becomes
                // "da.[Expression-ObjectId] IN (@dataareaid0, @dataareaid1, @dataareaid2)".
                var paramNames = new List<string>();
                for (int i = 0; i < dataAreaIds.Count; i++)
                {
                    paramNames.Add($"@dataareaid{i}");
                }
                string condition = "da.[Expression-ObjectId] IN (" + string.Join(", ", paramNames) + ")";
                string sql = sqlCSVBookingData + condition;

                using (SqlCommand cmd = new SqlCommand(sql))
                {

                    for (int i = 0; i < dataAreaIds.Count; i++)
                    {
                        cmd.Parameters.AddWithValue($"@dataareaid{i}", dataAreaIds[i]);
                    }

                    // The reader runs inside a data-layer transaction scope. Complete is called
                    // only after every row has been read, so an exception while reading leaves the
                    // scope uncompleted.
                    using (SPSTransactionScope myDB = new SPSTransactionScope())
                    {

                        using (IDataReader reader = DirectDbCommand.ExecuteReader(cmd))
                        {
                            // The header is built from the reader's column names minus those
                            // ending in "_noexport". With the current query that leaves ten of the
                            // eleven columns. Rows are written with the same column list, so
                            // header and data stay aligned.
                            List<string> columns = new List<string>();
                            for (int i = 0; i < reader.FieldCount; i++)
                            {
                                string colName = reader.GetName(i);
                                if (!colName.EndsWith("_noexport"))
                                {
                                    columns.Add(colName);
                                }
                            }                             

                            // csv header
                            csvBuilder.AppendLine("sep=;");
                            // The "sep=;" line written above tells spreadsheet programs that the
                            // delimiter is a semicolon. This line writes the real header.
                            csvBuilder.AppendLine(string.Join(";", columns));

                            // Marks the first row, which is the only row the service name is taken
                            // from.
                            bool first = true;
                            // register bookings (datarows) in csv
                            while (reader.Read())
                            {
                                // ID for naming - if more than one technicalname takes ServiceName
                                if (reader["ID_noexport"] != DBNull.Value)
                                {
                                    // Collects the distinct data-area IDs seen. The count decides
                                    // the file name below: exactly one ID gives a name with the
                                    // service in it.
                                    hsObjectID.Add((Guid)reader["ID_noexport"]);
                                }
                                if (first)
                                {
                                    // first row have any datafields
                                    if (reader["ServiceName"] != DBNull.Value)
                                    {
                                        // Only the first row's ServiceName is kept. When the rows
                                        // span several services, the name is still used if they
                                        // all share one data area.
                                        sService = reader["ServiceName"].ToString();
                                    }
                                    first = false;
                                }

                                List<string> rowFields = new List<string>();
                                foreach (string col in columns)
                                {
                                    object value = reader[col];
                                    // DBNull becomes an empty field. Other values use ToString, so
                                    // dates and numbers follow the server's current culture.
                                    string field = value == DBNull.Value ? string.Empty : value.ToString();
                                    rowFields.Add(EscapeForCsv(field));
                                }
                                csvBuilder.AppendLine(string.Join(";", rowFields));
                            }
                            myDB.Complete();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                cLogManager.LogException(ex);
                return new HttpResponseMessage(HttpStatusCode.InternalServerError)
                {
                    Content = new StringContent("Fehler bei der Verarbeitung der Anfrage.")
                };
            }
            finally
            {
                cLogManager.LogMethodEnd(CM);
            }

            // make a explicit csv filename
            string fileName;
            // Zero rows leave hsObjectID empty, so the generic name is used and the CSV holds only
            // the two header lines.
            if (hsObjectID.Count == 1)
            {
                // service ist the only ID
                int hkIndex = sService.IndexOf('[');
                // A bracketed suffix is cut off. For "File Share - Finance [RW]" the index is 21,
                // and the text before it, trimmed of trailing spaces and hyphens, is "File Share -
                // Finance". A '[' at position 0 is left in place because the check is > 0.
                if (hkIndex > 0)
                {
                    sService = sService.Substring(0, hkIndex).TrimEnd(' ', '-');
                 }
                string cleanSService = CleanFileName(sService);
                // The date uses local server time in yyyyMMdd form. An empty service name yields
                // "Servicebuchungen__<date>.csv".
                fileName = $"Servicebuchungen_{cleanSService}_{DateTime.Now:yyyyMMdd}.csv";
            }
            else
            {
                fileName = $"Servicebuchungen_{DateTime.Now:yyyyMMdd}.csv";
            }

            // result to csv-file
            var result = new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent(csvBuilder.ToString(), Encoding.UTF8, "text/csv")
            };
            // The "attachment" disposition makes browsers download the CSV instead of showing it.
            result.Content.Headers.ContentDisposition =
                new System.Net.Http.Headers.ContentDispositionHeaderValue("attachment")
                {
                    FileName = fileName
                };
            return result;
        }

        /// <summary>
        /// Quotes a field only when it contains a semicolon, a double quote or a line break.
        /// Embedded quotes are doubled: say "hi"; ok becomes "say ""hi""; ok". Any other field is
        /// returned unchanged.
        /// </summary>
        private string EscapeForCsv(string field)
        {
            if (field.Contains(";") || field.Contains("\"") || field.Contains("\n") || field.Contains("\r"))
            {
                field = field.Replace("\"", "\"\"");
                field = $"\"{field}\"";
            }
            return field;
        }

        /// <summary>
        /// Removes every character that Path.GetInvalidFileNameChars reports for the host platform.
        /// On Windows "A/B:C" becomes "ABC". An empty result is possible and is not replaced.
        /// </summary>
        private string CleanFileName(string fileName)
        {
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                fileName = fileName.Replace(c.ToString(), string.Empty);
            }
            return fileName;
        }

        /// <summary>
        /// Refreshes the license singleton, lets the provider data substitute its custom tags, then
        /// builds the provider class that matches ProviderType. Any other type value returns null,
        /// which createProvider passes on and getDataProvider reports as "could not be
        /// materialized".
        /// </summary>
        private cLiamProviderBase CreateProviderInstance(cLiamConfiguration LiamConfiguration, cLiamProviderData ProviderData)
        {
            // validate license
            LoadLicensingInformation(false);
            // replace all custom tags
            ProviderData.ReplaceCustomTags();
            // check type and return new instance
            switch (ProviderData.ProviderType)
            {
                case eLiamProviderTypes.MsTeams:
                    return new cLiamProviderMsTeams(LiamConfiguration, ProviderData);

                case eLiamProviderTypes.Ntfs:
                    return new cLiamProviderNtfs(LiamConfiguration, ProviderData);

                case eLiamProviderTypes.ActiveDirectory:
                    return new cLiamProviderAD(LiamConfiguration, ProviderData);

                default:
                    return null;
            }
        }

        /// <summary>
        /// Creates an entry that expires 15 minutes after now (UTC) and stores it under both keys.
        /// Storing under an existing key replaces the earlier entry. Hits do not extend the expiry,
        /// so a provider is rebuilt and logged on again at least every 15 minutes of use.
        /// </summary>
        private static ProviderCacheEntry AddCache(Guid ID, Guid ObjectID, cLiamProviderBase Provider)
        {
            ProviderCacheEntry RetVal = new ProviderCacheEntry()
            {
                ID = ID,
                ObjectID = ObjectID,
                ValidUntil = DateTime.UtcNow + TimeSpan.FromMinutes(15),
                Provider = Provider
            };

            lock (ProviderCacheByID)
            {
                ProviderCacheByID[ID] = RetVal;
                ProviderCacheByObjectID[ObjectID] = RetVal;
            }

            return RetVal;
        }

        /// <summary>
        /// Returns the entry for a configuration class ID, or null. An expired entry is removed
        /// from both dictionaries before null is returned. For example, an entry added at 10:00 UTC
        /// is valid until 10:15, so a lookup at 10:16 evicts it.
        /// </summary>
        private static ProviderCacheEntry GetCacheByID(Guid ID)
        {
            lock (ProviderCacheByID)
            {
                if (!ProviderCacheByID.TryGetValue(ID, out ProviderCacheEntry Value)) return null;
                if (Value.ValidUntil<DateTime.UtcNow)
                {
                    ProviderCacheByID.Remove(ID);
                    ProviderCacheByObjectID.Remove(Value.ObjectID);
                    return null;
                }
                return Value;
            }
        }

        /// <summary>
        /// Same expiry rule as GetCacheByID, looked up by configuration object ID. It takes the
        /// same lock object so both dictionaries change together.
        /// </summary>
        private static ProviderCacheEntry GetCacheByObjectID(Guid ObjectID)
        {
            lock (ProviderCacheByID)
            {
                if (!ProviderCacheByObjectID.TryGetValue(ObjectID, out ProviderCacheEntry Value)) return null;
                if (Value.ValidUntil<DateTime.UtcNow)
                {
                    ProviderCacheByID.Remove(Value.ID);
                    ProviderCacheByObjectID.Remove(ObjectID);
                    return null;
                }
                return Value;
            }
        }

        /// <summary>
        /// Reports the versions and names of the executing assembly. A missing attribute leaves
        /// that property null, and an exception returns whatever was filled in before it.
        /// </summary>
        [Route("getVersionInfo")]
        [HttpGet]
        public LiamApiVersionInfo getVersionInfo()
        {
            MethodBase CM = MethodBase.GetCurrentMethod();
            cLogManager.LogMethodBegin(CM);
            LiamApiVersionInfo retVal = new LiamApiVersionInfo();
            try
            {
                var currentAssembly = System.Reflection.Assembly.GetExecutingAssembly();
                retVal.ProductVersion = currentAssembly.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion;
                retVal.AssemblyVersion = currentAssembly.GetName().Version.ToString();
                retVal.ProductName = currentAssembly.GetCustomAttribute<System.Reflection.AssemblyProductAttribute>()?.Product;
                retVal.AssemblyName = currentAssembly.ManifestModule.ToString();
            }
            catch(Exception ex)
            {
                cLogManager.LogException(ex);
            }
            finally
            {
                cLogManager.LogMethodEnd(CM);
            }
            return retVal;
        }

        /// <summary>
        /// Loads the provider configuration fragments.
        /// </summary>
        private bool TryLoadProviderFragments(
            Guid providerConfigClassID,
            out Guid objectId,
            out DataTable tblMain,
            out DataTable tblBase,
            out DataTable tblAdditionalAttr,
            out DataTable tblNamingConvention,
            out DataTable tblCustomTags)
        {
            // All outputs are cleared first, so a false return always leaves them at Guid.Empty or
            // null.
            objectId = Guid.Empty;
            tblMain = null;
            tblBase = null;
            tblAdditionalAttr = null;
            tblNamingConvention = null;
            tblCustomTags = null;

            try
            {
                Guid classID = SPSDataEngineSchemaReader.ClassGetIDFromName(constFragmentNameConfigProviderMain);
                cLogManager.LogEntry(string.Format("Config provider class ID: {0}", classID), LogLevels.Debug);

                // The main fragment is found by its fragment ID. Its ObjectID is the key used to
                // load every other configuration fragment below.
                var spsFragment = FragmentRequest.GetSPSFragment(classID, providerConfigClassID);
                if (spsFragment == null)
                {
                    cLogManager.LogEntry(string.Format("Provider config fragment not found: ClassID={0}, FragmentId={1}", classID, providerConfigClassID), LogLevels.Debug);
                    return false;
                }
                objectId = spsFragment.ObjectID;
                if (objectId == Guid.Empty)
                {
                    cLogManager.LogEntry(string.Format("Provider config fragment not found: ClassID={0}, FragmentId={1}", classID, providerConfigClassID), LogLevels.Debug);
                    return false;
                }
                tblMain = spsFragment.FragmentTable;

                cLogManager.LogEntry(string.Format("Config provider object ID: {0}", objectId), LogLevels.Debug);

                classID = SPSDataEngineSchemaReader.ClassGetIDFromName(constFragmentNameConfigProviderBase);
                cLogManager.LogEntry(string.Format("Config provider base class ID: {0}", classID), LogLevels.Debug);

                Guid[] selectedObjectIds = new Guid[] { objectId };
                // The base fragment must have at least one row, because buildProviderData reads
                // the account and password from row 0.
                tblBase = FragmentRequestBase.SimpleLoad(classID, "Account, Password", AsqlHelper.BuildInCondition("[Expression-ObjectID]", selectedObjectIds));
                if (tblBase?.Rows == null || tblBase.Rows.Count <= 0)
                {
                    cLogManager.LogEntry(string.Format("Provider config base fragment not found: ClassId={0}, ObjectId={1}", classID, objectId), LogLevels.Debug);
                    return false;
                }

                classID = SPSDataEngineSchemaReader.ClassGetIDFromName(constFragmentNameConfigProviderAdditionalAttributes);
                cLogManager.LogEntry(string.Format("Config provider additional config class ID: {0}", classID), LogLevels.Debug);

                tblAdditionalAttr = FragmentRequestBase.SimpleLoad(classID, "Name, Value", AsqlHelper.BuildInCondition("[Expression-ObjectID]", selectedObjectIds));
                // Additional attributes may have zero rows; only a null table counts as failure.
                if (tblAdditionalAttr == null)
                {
                    cLogManager.LogEntry(string.Format("Provider additional config class fragment not found: ClassId={0}, ObjectId={1}", classID, objectId), LogLevels.Debug);
                    return false;
                }

                classID = SPSDataEngineSchemaReader.ClassGetIDFromName(constFragmentNameCustomTagBase);
                cLogManager.LogEntry(string.Format("Custom Tag class ID: {0}", classID), LogLevels.Debug);

                // Custom tags and naming conventions are optional. A null result is replaced by an
                // empty table so callers can iterate without null checks.
                tblCustomTags = FragmentRequestBase.SimpleLoad(classID, "Key, Name", string.Format("[Expression-ObjectID]='{0}'", objectId))
                    ?? new DataTable();

                classID = SPSDataEngineSchemaReader.ClassGetIDFromName(constFragmentNameConfigNamingConvention);
                cLogManager.LogEntry(string.Format("Naming convention config class ID: {0}", classID), LogLevels.Debug);

                // The NamingConvention.* paths are flattened under aliases that match the column
                // names buildProviderData reads. Renaming an alias here requires the same change
                // there.
                tblNamingConvention = FragmentRequestBase.SimpleLoad(
                    classID,
                    "ID, Usage, NamingConvention.Description as Description, NamingConvention.DescriptionTemplate as DescriptionTemplate, NamingConvention.Name as Name, NamingConvention.NamingTemplate as NamingTemplate, NamingConvention.Wildcard as Wildcard",
                    string.Format("[Expression-ObjectID]='{0}'", objectId))
                    ?? new DataTable();

                return true;
            }
            catch (Exception ex)
            {
                cLogManager.LogException(ex);
                return false;
            }
        }

        /// <summary>
        /// Builds provider data from the first main and base rows and from every additional,
        /// custom-tag and naming-convention row. It returns null when main or base has no rows or
        /// the additional table is null. sanitizedJson is the configuration serialized while the
        /// secret is still "***". The real password is only put in afterwards, and only when
        /// includeSecret is true.
        /// </summary>
        private cLiamProviderData buildProviderData(
            DataTable dtMain,
            DataTable dtBase,
            DataTable dtAdditional,
            DataTable dtNamingConvention,
            DataTable dtCustomTag,
            bool includeSecret,
            out string sanitizedJson)
        {
            sanitizedJson = null;

            if (dtMain?.Rows == null || dtMain.Rows.Count <= 0) return null;
            if (dtBase?.Rows == null || dtBase.Rows.Count <= 0) return null;
            if (dtAdditional == null) return null;

            DataRow row = dtMain.Rows[0];
            DataRow rowBase = dtBase.Rows[0];

            // The stored password is decrypted with the same crypto manager that encryptPassword
            // uses. If decryption fails, the stored text is used as the password unchanged.
            string encryptedPassword = cLIAMHelper.getStringFromObject(rowBase["Password"], "");
            if (!CryptoManager.Instance.TryDecryptDBText(
                encryptedPassword,
                out string password))
            {
                password = encryptedPassword;
            }

            // Secret starts as "***", so the JSON produced below never contains the real password.
            cLiamProviderData retVal = new cLiamProviderData()
            {
                Domain = cLIAMHelper.getStringFromObject(row["GCCDomain"], ""),
                Credential = new cLiamCredential()
                {
                    Domain = cLIAMHelper.getStringFromObject(row["GCCDomain"], ""),
                    Identification = cLIAMHelper.getStringFromObject(rowBase["Account"], ""),
                    Secret = "***"
                },
                RootPath = cLIAMHelper.getStringFromObject(row["GCCTarget"], ""),
                MaxDepth = cLIAMHelper.getIntFromObject(row["GCCMaxDepth"], 0),
                GroupFilter = cLIAMHelper.getStringFromObject(row["GCCgroupLDAPFilter"], ""),
                GroupPath = cLIAMHelper.getStringFromObject(row["GCCgroupOUPath"], ""),
                GroupStrategy = (eLiamGroupStrategies)cLIAMHelper.getIntFromObject(row["GCCPermissionGroupStrategy"], 0),
                ProviderType = (eLiamProviderTypes)cLIAMHelper.getIntFromObject(row["GCCtargetType"], 0)
            };

            // Rows with an empty name are skipped. A repeated name overwrites the earlier value,
            // so the last row wins.
            if (dtAdditional?.Rows != null)
            {
                foreach (DataRow rowAdditional in dtAdditional.Rows)
                {
                    string name = cLIAMHelper.getStringFromObject(rowAdditional["Name"], "");
                    string value = cLIAMHelper.getStringFromObject(rowAdditional["Value"], "");
                    if (!string.IsNullOrEmpty(name))
                        retVal.AdditionalConfiguration[name] = value;
                }
            }

            if (dtCustomTag?.Rows != null)
            {
                foreach (DataRow rowCustomTag in dtCustomTag.Rows)
                {
                    string key = cLIAMHelper.getStringFromObject(rowCustomTag["Key"], "");
                    string value = cLIAMHelper.getStringFromObject(rowCustomTag["Name"], "");
                    if (!string.IsNullOrEmpty(key))
                        retVal.CustomTags[key] = value;
                }
            }

            if (dtNamingConvention?.Rows != null)
            {
                foreach (DataRow rowNamingConvention in dtNamingConvention.Rows)
                {
                    // Maps the Usage code to a role and scope. For example, 50 gives Write/Global,
                    // 20 gives Write/DomainLocal and -10 gives Traverse/DomainLocal. A code not
                    // listed keeps the defaults Read/Unknown, and a missing value reads as 0,
                    // which is also unlisted.
                    int usage = cLIAMHelper.getIntFromObject(rowNamingConvention["Usage"], 0);
                    eLiamAccessRoles myRole = eLiamAccessRoles.Read;
                    eLiamAccessRoleScopes myScope = eLiamAccessRoleScopes.Unknown;

                    // map usage field to (role,scope) combination
                    switch (usage)
                    {
                        case 270:
                            myRole = eLiamAccessRoles.ExchangeSMBOwner;
                            myScope = eLiamAccessRoleScopes.Universal;
                            break;

                        case 260:
                            myRole = eLiamAccessRoles.ExchangeSMBSendAs;
                            myScope = eLiamAccessRoleScopes.Universal;
                            break;

                        case 250:
                            myRole = eLiamAccessRoles.ExchangeSMBFullAccess;
                            myScope = eLiamAccessRoleScopes.Universal;
                            break;

                        case 210:
                            myRole = eLiamAccessRoles.ExchangeMLOwner;
                            myScope = eLiamAccessRoleScopes.Universal;
                            break;

                        case 200:
                            myRole = eLiamAccessRoles.ExchangeMLMember;
                            myScope = eLiamAccessRoleScopes.Universal;
                            break;

                        case 110:
                            myRole = eLiamAccessRoles.ADOwner;
                            myScope = eLiamAccessRoleScopes.DomainLocal;
                            break;

                        case 100:
                            myRole = eLiamAccessRoles.ADMember;
                            myScope = eLiamAccessRoleScopes.DomainLocal;
                            break;

                        case 60:
                            myRole = eLiamAccessRoles.Owner;
                            myScope = eLiamAccessRoleScopes.Global;
                            break;

                        case 50:
                            myRole = eLiamAccessRoles.Write;
                            myScope = eLiamAccessRoleScopes.Global;
                            break;

                        case 40:
                            myRole = eLiamAccessRoles.Read;
                            myScope = eLiamAccessRoleScopes.Global;
                            break;

                        case 30:
                            myRole = eLiamAccessRoles.Owner;
                            myScope = eLiamAccessRoleScopes.DomainLocal;
                            break;

                        case 20:
                            myRole = eLiamAccessRoles.Write;
                            myScope = eLiamAccessRoleScopes.DomainLocal;
                            break;

                        case 10:
                            myRole = eLiamAccessRoles.Read;
                            myScope = eLiamAccessRoleScopes.DomainLocal;
                            break;

                        case -10:
                            myRole = eLiamAccessRoles.Traverse;
                            myScope = eLiamAccessRoleScopes.DomainLocal;
                            break;
                    }
                    retVal.NamingConventions.Add(new cLiamNamingConvention()
                    {
                        AccessRole = myRole,
                        Scope = myScope,
                        Description = cLIAMHelper.getStringFromObject(rowNamingConvention["Description"], ""),
                        DescriptionTemplate = cLIAMHelper.getStringFromObject(rowNamingConvention["DescriptionTemplate"], ""),
                        Name = cLIAMHelper.getStringFromObject(rowNamingConvention["Name"], ""),
                        NamingTemplate = cLIAMHelper.getStringFromObject(rowNamingConvention["NamingTemplate"], ""),
                        Wildcard = cLIAMHelper.getStringFromObject(rowNamingConvention["Wildcard"], "")
                    });
                }
            }

            // Serialized before the secret is set, which is why this text can be logged and
            // exported.
            sanitizedJson = JsonConvert.SerializeObject(retVal, Newtonsoft.Json.Formatting.Indented);

            if (includeSecret && retVal.Credential != null)
            {
                retVal.Credential.Secret = password;
            }

            return retVal;
        }

        /// <summary>
        /// Builds provider data with the secret included, logs the sanitized JSON at Info level,
        /// and creates the provider instance. It returns null on missing rows, an unknown type or
        /// any exception. Calls that omit the last two tables give a provider with no naming
        /// conventions or custom tags, because buildProviderData skips null tables.
        /// </summary>
        private cLiamProviderBase createProvider(DataTable dtMain, DataTable dtBase, DataTable dtAdditional,
            DataTable dtNamingConvention = null, DataTable dtCustomTag = null)
        {
            MethodBase CM = MethodBase.GetCurrentMethod();
            cLogManager.LogMethodBegin(CM);
            try
            {
                cLiamProviderData ProviderData = buildProviderData(
                    dtMain,
                    dtBase,
                    dtAdditional,
                    dtNamingConvention,
                    dtCustomTag,
                    true,
                    out string sanitizedJson);
                if (ProviderData == null) return null;

                cLogManager.LogEntry("Provider configuration (sanitized JSON, copy for diagnostics tool):", LogLevels.Info);
                cLogManager.LogEntry(sanitizedJson, LogLevels.Info);

                return CreateProviderInstance(new cLiamConfiguration(), ProviderData);
            }
            catch (Exception ex)
            {
                cLogManager.LogException(ex);
                return null;
            }
            finally
            {
                cLogManager.LogMethodEnd(CM);
            }
        }

        /// <summary>
        /// Returns true when a provider for the configuration is available after the license check.
        /// With force=true the cached entry is not read; a provider is built and logged on again,
        /// and it replaces the cache entry.
        /// </summary>
        [System.Web.Http.Route("initializeDataProvider")]
        [System.Web.Http.HttpGet]
        public async Task<bool> initializeDataProvider(Guid ProviderConfigClassID, bool force = false)
        {
            MethodBase CM = MethodBase.GetCurrentMethod();
            cLogManager.LogMethodBegin(CM);

            try
            {
                if (cLORDALIXLicenseM42ESM.Instance == null) LoadLicensingInformation(false);

                if (!cLORDALIXLicenseM42ESM.Instance.IsValid)
                {
                    cLogManager.LogEntry("Error: License not valid", LogLevels.Error);
                    return false;
                }

                // Check if the provider is already in cache
                var DataProvider = await getDataProvider(ProviderConfigClassID, force);
                return DataProvider != null;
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

        /// <summary>Exports config fragments as JSON for comparison with external provider tools.</summary>
        public class ProviderConfigurationExport
        {
            public Guid ProviderConfigClassID { get; set; }
            public Guid ProviderConfigObjectID { get; set; }
            /// <summary>
            /// Serialized configuration with the secret shown as "***".
            /// </summary>
            public string SanitizedJson { get; set; }
            /// <summary>
            /// Built with includeSecret=false, so Credential.Secret remains "***" in the exported
            /// object.
            /// </summary>
            public cLiamProviderData Configuration { get; set; }
            public DateTime GeneratedAtUtc { get; set; }
        }

        /// <summary>
        /// Returns the configuration as built for diagnostics: 403 when the license is invalid, 404
        /// when the fragments cannot be loaded, and 500 when the data cannot be built. Neither the
        /// cache nor any provider logon is involved.
        /// </summary>
        [Route("exportProviderConfiguration")]
        [HttpGet]
        public IHttpActionResult exportProviderConfiguration(Guid ProviderConfigClassID)
        {
            MethodBase CM = MethodBase.GetCurrentMethod();
            cLogManager.LogMethodBegin(CM);

            try
            {
                if (cLORDALIXLicenseM42ESM.Instance == null) LoadLicensingInformation(false);
                if (!cLORDALIXLicenseM42ESM.Instance.IsValid)
                {
                    cLogManager.LogEntry("Error: License not valid", LogLevels.Error);
                    return Content(HttpStatusCode.Forbidden, "License not valid");
                }

                if (!TryLoadProviderFragments(
                    ProviderConfigClassID,
                    out Guid objectId,
                    out DataTable tblMain,
                    out DataTable tblBase,
                    out DataTable tblAdditionalAttr,
                    out DataTable tblNamingConvention,
                    out DataTable tblCustomTags))
                {
                    return Content(HttpStatusCode.NotFound, string.Format("Provider configuration '{0}' not found.", ProviderConfigClassID));
                }

                cLiamProviderData providerData = buildProviderData(
                    tblMain,
                    tblBase,
                    tblAdditionalAttr,
                    tblNamingConvention,
                    tblCustomTags,
                    false,
                    out string sanitizedJson);
                if (providerData == null)
                    return Content(HttpStatusCode.InternalServerError, "Provider configuration could not be loaded.");

                ProviderConfigurationExport export = new ProviderConfigurationExport
                {
                    ProviderConfigClassID = ProviderConfigClassID,
                    ProviderConfigObjectID = objectId,
                    SanitizedJson = sanitizedJson,
                    Configuration = providerData,
                    GeneratedAtUtc = DateTime.UtcNow
                };

                return Ok(export);
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
                // InternalServerError(E) passes the exception to Web API's error response.
                return InternalServerError(E);
            }
            finally
            {
                cLogManager.LogMethodEnd(CM);
            }
        }

        /// <summary>
        /// Returns a cached provider when one exists and force is false. Otherwise it loads the
        /// fragments, creates the provider, awaits LogonAsync and caches the result under the class
        /// ID and the object ID. A failure at any step returns null and caches nothing, so the next
        /// call tries again from scratch.
        /// </summary>
        private async Task<ProviderCacheEntry> getDataProvider(Guid ProviderConfigClassID, bool force = false)
        {
            MethodBase CM = MethodBase.GetCurrentMethod();
            cLogManager.LogMethodBegin(CM);

            try
            {
                if (!force)
                {
                    ProviderCacheEntry RetVal = GetCacheByID(ProviderConfigClassID);
                    if (RetVal != null)
                    {
                        // erfolgreich
                        cLogManager.LogEntry("provider already cached", LogLevels.Debug);
                        return RetVal;
                    }
                }
                
                if (!TryLoadProviderFragments(
                    ProviderConfigClassID,
                    out Guid ObjectID,
                    out DataTable tblMain,
                    out DataTable tblBase,
                    out DataTable tblAdditionalAttr,
                    out DataTable tblNamingConvention,
                    out DataTable tblCustomTags))
                    return null;

                cLiamProviderBase DataProvider = createProvider(tblMain, tblBase, tblAdditionalAttr, tblNamingConvention, tblCustomTags);
                if (DataProvider == null)
                {
                    cLogManager.LogEntry(
                        string.Format("Provider configuration '{0}' could not be materialized.", ProviderConfigClassID),
                        LogLevels.Warning);
                    return null;
                }
                bool validLogon = await DataProvider.LogonAsync();
                if (!validLogon) return null;

                return AddCache(ProviderConfigClassID, ObjectID, DataProvider);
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
        /// Resolves a provider from a configuration object ID instead of a class ID, and returns
        /// the configuration's class ID (or Guid.Empty on any failure). A cache hit returns the
        /// stored ID without reading the database.
        /// </summary>
        [Route("initializeDataProviderByObjectID")]
        [HttpGet]
        public async Task<Guid> initializeDataProviderByObjectID(System.Guid ObjectID)
        {
            MethodBase CM = MethodBase.GetCurrentMethod();
            cLogManager.LogMethodBegin(CM);

            try
            {
                if (cLORDALIXLicenseM42ESM.Instance == null) LoadLicensingInformation(false);

                if (!cLORDALIXLicenseM42ESM.Instance.IsValid)
                {
                    cLogManager.LogEntry("Error: License not valid", LogLevels.Error);
                    return Guid.Empty;
                }

                ProviderCacheEntry Provider = GetCacheByObjectID(ObjectID);
                if (Provider != null)
                {
                    cLogManager.LogEntry("provider already cached", LogLevels.Debug);
                    return Provider.ID;
                }

                Guid TypeID = SPSDataEngineSchemaReader.TypeGetIDFromName(constTypeNameConfigProvider);
                cLogManager.LogEntry(string.Format("Config provider class ID: {0}", TypeID), LogLevels.Debug);

                // Loads the whole object with all of its class tables in one request, instead of
                // the fragment-by-fragment loading that TryLoadProviderFragments does.
                SPSObject spsObject = ObjectRequest.GetSPSObject(TypeID, ObjectID);

                if (spsObject == null)
                {
                    cLogManager.LogEntry(string.Format("Provider config type not found: TypeID={0}, ObjectID={1}", TypeID, ObjectID), LogLevels.Debug);
                    return Guid.Empty;
                }

                // Class tables are looked up by their class names, so the constant values must
                // match the data-layer class names exactly.
                DataTable tblMain = spsObject.ClassTable[constFragmentNameConfigProviderMain];

                if (tblMain == null)
                {
                    cLogManager.LogEntry(string.Format("Provider config class not found: Type={0}, ObjectID={1}", constFragmentNameConfigProviderMain, ObjectID), LogLevels.Debug);
                    return Guid.Empty;
                }

                DataTable tblBase = spsObject.ClassTable[constFragmentNameConfigProviderBase];

                if (tblBase == null)
                {
                    cLogManager.LogEntry(string.Format("Provider config class not found: Type={0}, ObjectID={1}", constFragmentNameConfigProviderBase, ObjectID), LogLevels.Debug);
                    return Guid.Empty;
                }

                DataTable tblAdditionalAttributes = spsObject.ClassTable[constFragmentNameConfigProviderAdditionalAttributes];

                if (tblAdditionalAttributes == null)
                {
                    cLogManager.LogEntry(string.Format("Provider additional config class not found: Type={0}, ObjectID={1}", constFragmentNameConfigProviderAdditionalAttributes, ObjectID), LogLevels.Debug);
                    return Guid.Empty;
                }

                // Only the three required tables are passed, so providers built here have no
                // naming conventions or custom tags.
                cLiamProviderBase DataProvider = createProvider(tblMain, tblBase, tblAdditionalAttributes);
                
                bool validLogon = await DataProvider.LogonAsync();
                if (!validLogon) return Guid.Empty;

                // The main row's ID column becomes the class-ID cache key, so getDataProvider can
                // later find this provider by that ID.
                Guid ID = tblMain.Rows[0]["ID"].getGuidFromObject();
                AddCache(ID, ObjectID, DataProvider);
                return ID;
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
                return Guid.Empty;
            }
            finally
            {
                cLogManager.LogMethodEnd(CM);
            }
        }

        /// <summary>
        /// Returns an XML string with one Owner element for each pair of data area and active
        /// person found among that area's owners. It returns "" when the license is invalid and
        /// null when the provider or data areas are missing or on any exception.
        /// </summary>
        [Route("getDataAreasOwner")]
        [HttpGet]
        public async Task<string> getDataAreasOwner(System.Guid ProviderConfigClassID)
        {
            MethodBase CM = MethodBase.GetCurrentMethod();
            cLogManager.LogMethodBegin(CM);

            try
            {
                if (!LoadLicensingInformation(false))
                {
                    cLogManager.LogEntry("Error: License not valid", LogLevels.Error);
                    return "";
                }

                ProviderCacheEntry ProviderEntry = await getDataProvider(ProviderConfigClassID);
                if (ProviderEntry == null)
                {
                    cLogManager.LogEntry(string.Format("Could not initialize Provider config class with ID {0}", ProviderConfigClassID), LogLevels.Warning);
                    return null;
                }

                List<cLiamDataAreaBase> lstDataAreas = await ProviderEntry.Provider.getDataAreasAsync(ProviderEntry.Provider.MaxDepth);

                if (lstDataAreas == null || lstDataAreas.Count == 0)
                {
                    cLogManager.LogEntry(string.Format("No data areas found for Provider config class with ID {0}", ProviderConfigClassID), LogLevels.Warning);
                    return null;
                }

                // create XML document for all owners
                XmlDocument xDoc = new XmlDocument();
                // Starting document with the namespace declarations and an empty Owners element,
                // which every Owner element is appended to.
                xDoc.LoadXml(@"<DataAreaOwners xmlns:xsd=""http://www.w3.org/2001/XMLSchema"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance""><Owners/></DataAreaOwners>");
                XmlNode xNode = xDoc.SelectSingleNode("DataAreaOwners/Owners");

                foreach (var DA in lstDataAreas)
                {
                    // A null owner list skips that data area. An empty list adds nothing.
                    List<cLiamUserInfo> Users = await DA.GetOwnersAsync();

                    if (Users == null)
                        continue;

                    // get persons from AD accounts
                    List<Guid> Persons = getPersonsFromUsers(Users);

                    // add to xml
                    foreach (var Person in Persons)
                    {
                        XmlElement xItem = xDoc.CreateElement("Owner");
                        xNode.AppendChild(xItem);
                        // DataAreaTechnicalName is filled with the data area's UID. Two active
                        // owners of one area give two Owner elements with the same
                        // DataAreaTechnicalName.
                        xItem.AddXmlElement("DataAreaTechnicalName", DA.UID);
                        xItem.AddXmlElement("PersonID", Person.ToString());
                    }
                }

                // add data result from datasection: xml
                using (StringWriter sw = new StringWriter())
                {
                    using (XmlTextWriter xw = new XmlTextWriter(sw))
                    {
                        xDoc.WriteTo(xw);
                        return sw.ToString();
                    }
                }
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
        /// Lists the security groups returned by the provider's own GroupFilter. It returns an
        /// empty list on an invalid license, a missing provider, no groups or an exception.
        /// </summary>
        [Route("getSecurityGroupsFromProvider")]
        [HttpGet]
        public async Task<IEnumerable<SecurityGroupEntry>> getSecurityGroupsFromProvider(System.Guid ProviderConfigClassID)
        {
            MethodBase CM = MethodBase.GetCurrentMethod();
            cLogManager.LogMethodBegin(CM);

            try
            {
                if (!LoadLicensingInformation(false))
                {
                    cLogManager.LogEntry("Error: License not valid", LogLevels.Error);
                    return new List<SecurityGroupEntry>();
                }

                var ProviderEntry = await getDataProvider(ProviderConfigClassID, false);
                if (ProviderEntry == null)
                {
                    cLogManager.LogEntry(string.Format("Could not initialize Provider config class with ID {0}", ProviderConfigClassID), LogLevels.Warning);
                    return new List<SecurityGroupEntry>();
                }

                var lstSecurityGroups = await ProviderEntry.Provider.getSecurityGroupsAsync(ProviderEntry.Provider.GroupFilter);

                if (lstSecurityGroups == null || lstSecurityGroups.Count == 0)
                {
                    cLogManager.LogEntry(string.Format("No security groups found for Provider config class with ID {0}", ProviderConfigClassID), LogLevels.Warning);
                    return new List<SecurityGroupEntry>();
                }
                List<SecurityGroupEntry> SGs = new List<SecurityGroupEntry>();
                foreach (var SecurityGroup in lstSecurityGroups)
                {
                    string uid = null;
                    string scope = null;
                    //AD groups
                    var adGroup = SecurityGroup as cLiamAdGroup;
                    // Only the two AD group types carry a distinguished name and scope. Any other
                    // group type leaves UID and Scope null in its entry.
                    if (adGroup != null)
                    {
                        uid = adGroup.dn;
                        scope = adGroup.scope;
                    }
                    else
                    {
                        //AD groups with data asset properties
                        var adGroup2 = SecurityGroup as cLiamAdGroup2;
                        if (adGroup2 != null)
                        {
                            uid = adGroup2.dn;
                            scope = adGroup2.scope;
                        }
                    }
                    // DisplayName comes from the group's TechnicalName, and TechnicalName from its
                    // UID. TargetType is the numeric value of the provider type as a string.
                    SGs.Add(new SecurityGroupEntry
                    {
                        DisplayName = SecurityGroup.TechnicalName,
                        TechnicalName = SecurityGroup.UID,
                        TargetType = ((int)SecurityGroup.Provider.ProviderType).ToString(),
                        UID = uid,
                        Scope = scope
                    });
                }
                return SGs;
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
                return new List<SecurityGroupEntry>();
            }
            finally
            {
                cLogManager.LogMethodEnd(CM);
            }
        }

        /// <summary>
        /// Lists every data area the provider returns down to its MaxDepth and flattens each into a
        /// DataAreaEntry. It returns an empty sequence on an invalid license, a missing provider,
        /// no areas or an exception.
        /// </summary>
        [Route("getDataAreasFromProvider")]
        [HttpGet]
        public async Task<IEnumerable<DataAreaEntry>> getDataAreasFromProvider(System.Guid ProviderConfigClassID)
        {
            MethodBase CM = MethodBase.GetCurrentMethod();
            cLogManager.LogMethodBegin(CM);

            try
            {
                if (!LoadLicensingInformation(false))
                {
                    cLogManager.LogEntry("Error: License not valid", LogLevels.Error);
                    return Enumerable.Empty<DataAreaEntry>();
                }

                ProviderCacheEntry ProviderEntry = await getDataProvider(ProviderConfigClassID);
                if (ProviderEntry == null)
                {
                    cLogManager.LogEntry(string.Format("Could not initialize Provider config class with ID {0}", ProviderConfigClassID), LogLevels.Warning);
                    return Enumerable.Empty<DataAreaEntry>();
                }

                List<cLiamDataAreaBase> lstDataAreas = await ProviderEntry.Provider.getDataAreasAsync(ProviderEntry.Provider.MaxDepth);

                if (lstDataAreas == null || lstDataAreas.Count == 0)
                {
                    cLogManager.LogEntry(string.Format("No data areas found for Provider config class with ID {0}", ProviderConfigClassID), LogLevels.Warning);
                    return Enumerable.Empty<DataAreaEntry>();
                }

                // ToList runs the mapping inside the try block, so an exception thrown while
                // mapping is caught and logged here.
                return lstDataAreas.Select(DataArea =>
                {
                    cLiamNtfsFolder folder = DataArea as cLiamNtfsFolder;

                    // For AD-group data areas the owner is ManagedBySID and write is the group
                    // UID. For NTFS folders they are the folder's owner and write group
                    // identifiers. Any other type gets empty strings.
                    string owner = (DataArea as cLiamAdGroupAsDataArea)?.ManagedBySID ?? folder?.OwnerGroupIdentifier ?? string.Empty;
                    string write = (DataArea as cLiamAdGroupAsDataArea)?.UID ?? folder?.WriteGroupIdentifier ?? string.Empty;

                    // ConfigurationId is the cached configuration's object ID, not its class ID.
                    // CreatedDate defaults to "0001-01-01T00:00:00.0000000" (DateTime.MinValue in
                    // round-trip format) when the area is not a folder.
                    return new DataAreaEntry
                    {
                        DisplayName = DataArea.DisplayName ?? string.Empty,
                        UID = DataArea.UID,
                        TechnicalName = DataArea.TechnicalName,
                        Description = (DataArea as cLiamAdGroupAsDataArea)?.Description ?? string.Empty,
                        TargetType = ((int)DataArea.Provider.ProviderType).ToString(),
                        ParentUID = DataArea.ParentUID ?? string.Empty,
                        Level = DataArea.Level.ToString(),
                        ConfigurationId = ProviderEntry.ObjectID.ToString(),
                        DataAreaType = DataArea.DataType.ToString(),
                        Owner = owner,
                        Write = write,
                        Read = folder?.ReadGroupIdentifier ?? string.Empty,
                        Traverse = folder?.TraverseGroupIdentifier ?? string.Empty,
                        CreatedDate = folder?.CreatedDate ?? DateTime.MinValue.ToString("o")
                    };
                }).ToList();
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
                return Enumerable.Empty<DataAreaEntry>();
            }
            finally
            {
                cLogManager.LogMethodEnd(CM);
            }
        }

        /// <summary>
        /// Loads a data area from a composite UID whose first item is the provider configuration's
        /// class GUID. It returns null when that item is not a GUID or when the provider or data
        /// area cannot be loaded.
        /// </summary>
        private async Task<cLiamDataAreaBase> getDataAreaFromUID(string UID)
        {
            MethodBase CM = MethodBase.GetCurrentMethod();
            cLogManager.LogMethodBegin(CM);

            try
            {
                // UID is passed by reference, so whatever getUidItem leaves in it is what the log
                // lines and LoadDataArea below receive.
                string ProviderID = cLIAMHelper.getUidItem(ref UID);
                if (!Guid.TryParse(ProviderID, out Guid ProviderGuid))
                {
                    cLogManager.LogEntry("No valid Provider config class ID in UID: " + UID, LogLevels.Warning);
                    return null;
                }

                ProviderCacheEntry ProviderEntry = await getDataProvider(ProviderGuid);
                if (ProviderEntry == null)
                {
                    cLogManager.LogEntry(string.Format("Could not initialize Provider config class with ID {0}", ProviderGuid), LogLevels.Warning);
                    return null;
                }

                cLiamDataAreaBase DA = await ProviderEntry.Provider.LoadDataArea(UID);
                if (DA == null)
                {
                    cLogManager.LogEntry(string.Format("Could not load data area with UID '{0}' from provider with ID '{1}'", UID, ProviderGuid), LogLevels.Warning);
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
        /// Returns the direct children of a data area given by a composite UID. Each child UID is
        /// prefixed with the same provider ID, so it can be passed back to this endpoint or to the
        /// e-mail permission endpoints.
        /// </summary>
        [Route("getChildsFromUID")]
        [HttpGet]
        public async Task<List<LiamDataAreaEntry>> getChildsFromUID(string UID)
        {
            MethodBase CM = MethodBase.GetCurrentMethod();
            cLogManager.LogMethodBegin(CM);

            try
            {
                if (!LoadLicensingInformation(false))
                {
                    cLogManager.LogEntry("Error: License not valid", LogLevels.Error);
                    return new List<LiamDataAreaEntry>();
                }

                // A copy is kept because the provider ID is extracted again below for the child
                // UIDs. getUidItem takes its argument by reference.
                string myUID = UID;
                cLiamDataAreaBase DA = await getDataAreaFromUID(UID);
                if (DA == null)
                    return new List<LiamDataAreaEntry>();

                // get the all childs for the current Data Area
                List<cLiamDataAreaBase> Childs = await DA.getChildrenAsync(0);
                if (Childs == null)
                {
                    cLogManager.LogEntry("Error while resolving data area children for UID: " + UID, LogLevels.Warning);
                    return new List<LiamDataAreaEntry>();
                }

                string ProviderID = cLIAMHelper.getUidItem(ref myUID);
                return Childs.Select(ChildEntry =>
                    new LiamDataAreaEntry()
                    {
                        UID = ProviderID + " | " + ChildEntry.UID,
                        DisplayName = ChildEntry.TechnicalName,
                        SupportsPermissions = ChildEntry.SupportsPermissions
                    }).ToList();
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
                return new List<LiamDataAreaEntry>();
            }
            finally
            {
                cLogManager.LogMethodEnd(CM);
            }
        }

        /// <summary>
        /// Returns the children of a data area stored as a fragment. The child UIDs are prefixed
        /// with that area's configuration class ID, giving the same "&lt;guid&gt; | &lt;uid&gt;"
        /// form as getChildsFromUID.
        /// </summary>
        [Route("getChildsFromDataArea")]
        [HttpGet]
        public async Task<List<LiamDataAreaEntry>> getChildsFromDataArea(Guid DataAreaClassID)
        {
            MethodBase CM = MethodBase.GetCurrentMethod();
            cLogManager.LogMethodBegin(CM);

            try
            {
                if (!LoadLicensingInformation(false))
                {
                    cLogManager.LogEntry("Error: License not valid", LogLevels.Error);
                    return new List<LiamDataAreaEntry>();
                }

                cGetDataAreaResult DA = await getDataAreaFromId(DataAreaClassID);
                if (DA == null)
                    return new List<LiamDataAreaEntry>();

                // get the all childs for the current Data Area
                List<cLiamDataAreaBase> lstChilds = await DA.dataArea.getChildrenAsync(-1);
                if (lstChilds == null)
                {
                    cLogManager.LogEntry("Error getting children of data area with UID: " + DA.dataArea.UID, LogLevels.Warning);
                    return new List<LiamDataAreaEntry>();
                }

                cLogManager.LogEntry(string.Format("Number of children: {0}", lstChilds.Count), LogLevels.Debug);

                return lstChilds.Select(ChildEntry =>
                        new LiamDataAreaEntry()
                        {
                            UID = string.Format("{0} | {1}", DA.configId, ChildEntry.UID),
                            DisplayName = ChildEntry.TechnicalName,
                            SupportsPermissions = ChildEntry.SupportsPermissions
                        }).ToList();
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
                return new List<LiamDataAreaEntry>();
            }
            finally
            {
                cLogManager.LogMethodEnd(CM);
            }
        }

        /// <summary>
        /// Pairs a loaded data area with the configuration class ID that its provider was resolved
        /// from.
        /// </summary>
        internal class cGetDataAreaResult
        {
            internal cLiamDataAreaBase dataArea;
            internal Guid configId;
        }

        /// <summary>
        /// Reads the data-area fragment, gets a provider for its DataAreaConfiguration, and loads
        /// the area by its technicalName. The fragment's owner reference is then attached to the
        /// result. It returns null when any step finds nothing, including an empty configuration
        /// ID, and on any exception.
        /// </summary>
        private async Task<cGetDataAreaResult> getDataAreaFromId(Guid DataAreaClassID)
        {
            MethodBase CM = MethodBase.GetCurrentMethod();
            cLogManager.LogMethodBegin(CM);

            try
            {
                Guid ClassID = SPSDataEngineSchemaReader.ClassGetIDFromName(constFragmentNameDataAreaMain);
                cLogManager.LogEntry(string.Format("Data area class ID: {0}", ClassID), LogLevels.Debug);

                var FragDataArea = FragmentRequest.GetSPSFragment(ClassID, DataAreaClassID, "DataAreaConfiguration,technicalName, Owner.uniqueID as ownerRef");
                if (FragDataArea == null)
                {
                    cLogManager.LogEntry(string.Format("Data area fragment not found: ClassID={0}, FragmentId={1}", ClassID, DataAreaClassID), LogLevels.Debug);
                    return null;
                }

                Guid ConfigID = FragDataArea["DataAreaConfiguration"].getGuidFromObject();
                if (ConfigID == Guid.Empty)
                {
                    cLogManager.LogEntry("DataAreaConfiguration value not found.", LogLevels.Warning);
                    return null;
                }

                cLogManager.LogEntry(string.Format("Config provider class ID: {0}", ConfigID), LogLevels.Debug);

                ProviderCacheEntry ConfigProviderEntry = await getDataProvider(ConfigID);
                if (ConfigProviderEntry == null)
                {
                    cLogManager.LogEntry(string.Format("Could not load Config Provider from cache with ID: {0}", ConfigID), LogLevels.Debug);
                    return null;
                }

                string UID = FragDataArea["technicalName"].getStringFromObject("");
                cLogManager.LogEntry("Data area UID: " + UID, LogLevels.Debug);

                cLiamDataAreaBase DA = await ConfigProviderEntry.Provider.LoadDataArea(UID);

                if (DA == null)
                {
                    cLogManager.LogEntry("Could not find LIAM data area with UID: " + UID, LogLevels.Debug);
                    return null;
                }
                // OwnerRef comes from the stored fragment, not from the provider, so it reflects
                // the owner recorded in the database.
                DA.OwnerRef = FragDataArea["ownerRef"].getStringFromObject("");

                return new cGetDataAreaResult()
                {
                    dataArea = DA,
                    configId = ConfigID
                };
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
        /// Returns the owners that the provider reports for a stored data area. It returns an empty
        /// list on an invalid license, an unresolved area, a null owner list or an exception.
        /// </summary>
        [Route("getOwnerInfosFromDataArea")]
        [HttpGet]
        public async Task<List<cLiamUserInfo>> getOwnerInfosFromDataArea(Guid DataAreaClassID)
        {
            MethodBase CM = MethodBase.GetCurrentMethod();
            cLogManager.LogMethodBegin(CM);

            try
            {
                if (!LoadLicensingInformation(false))
                {
                    cLogManager.LogEntry("Error: License not valid", LogLevels.Error);
                    return new List<cLiamUserInfo>();
                }

                cGetDataAreaResult DAResult = await getDataAreaFromId(DataAreaClassID);
                if (DAResult == null)
                    return new List<cLiamUserInfo>();

                List<cLiamUserInfo> lstOwners = await DAResult.dataArea.GetOwnersAsync();
                if (lstOwners == null)
                {
                    cLogManager.LogEntry("Error getting owners of data area with UID: " + DAResult.dataArea.UID, LogLevels.Warning);
                    return new List<cLiamUserInfo>();
                }

                cLogManager.LogEntry(string.Format("Number of owners: {0}", lstOwners.Count), LogLevels.Debug);

                return lstOwners;
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
                return new List<cLiamUserInfo>();
            }
            finally
            {
                cLogManager.LogMethodEnd(CM);
            }
        }

        /// <summary>
        /// Maps each user's principal name to active person IDs. The chain is AD account, then its
        /// object ID, then the base account's Owner, then the user fragment, then the common State.
        /// A person is added only when State equals 2023. Users without a UPN and any broken link
        /// in the chain are skipped. The list is not de-duplicated, and an exception discards every
        /// result collected so far.
        /// </summary>
        private List<Guid> getPersonsFromUsers(List<cLiamUserInfo> Users)
        {
            MethodBase CM = MethodBase.GetCurrentMethod();
            cLogManager.LogMethodBegin(CM);

            try
            {
                Guid ClassIDAccount = SPSDataEngineSchemaReader.ClassGetIDFromName(constFragmentNameAccountAd);
                Guid ClassIDAccountBase = SPSDataEngineSchemaReader.ClassGetIDFromName(constFragmentNameAccountBase);
                Guid ClassIDUser = SPSDataEngineSchemaReader.ClassGetIDFromName(constFragmentNameUserBase);
                Guid ClassIDCommon = SPSDataEngineSchemaReader.ClassGetIDFromName(constFragmentNameCommon);

                List<Guid> lstPersons = new List<Guid>();

                foreach (var user in Users)
                {
                    if (string.IsNullOrEmpty(user.UserPrincipalName))
                        continue;

                    List<string> lstUPN = new List<string>() { user.UserPrincipalName };
                    string strSQLAD = AsqlHelper.BuildInCondition("UserPrincipalName", lstUPN);
                    cLogManager.LogEntry("ASql Filter: " + strSQLAD, LogLevels.Debug);

                    DataTable tblAccountAD = FragmentRequestBase.SimpleLoad(ClassIDAccount, "[Expression-ObjectID] as Id, UserPrincipalName", strSQLAD);

                    if (tblAccountAD?.Rows == null)
                    {
                        cLogManager.LogEntry("No AD account entry list found with UserPrincipalName='" + user.UserPrincipalName + "'", LogLevels.Warning);
                        continue;
                    }

                    foreach (DataRow rowAccountAD in tblAccountAD.Rows) // better be only 1
                    {
                        // The query aliases the column as Id. Reading "ID" still works because
                        // DataRow name lookup falls back to a case-insensitive match.
                        Guid EOID = rowAccountAD["ID"].getGuidFromObject();
                        if (EOID == Guid.Empty)
                        {
                            cLogManager.LogEntry("No expression object ID found for AccountAd entry", LogLevels.Warning);
                            continue;
                        }

                        Guid[] selectedObjectId = new Guid[] { EOID };
                        DataTable tblAccountBase = FragmentRequestBase.SimpleLoad(
                            ClassIDAccountBase,
                            "Owner",
                            AsqlHelper.BuildInCondition("[Expression-ObjectID]", selectedObjectId));

                        if (tblAccountBase?.Rows == null || tblAccountBase.Rows.Count == 0)
                        {
                            cLogManager.LogEntry(string.Format("Account class base fragment not found: ClassId={0}, ObjectId={1}", ClassIDAccountBase, EOID), LogLevels.Debug);
                            continue;
                        }

                        Guid OwnerID = tblAccountBase.Rows[0]["Owner"].getGuidFromObject();
                        if (OwnerID == Guid.Empty)
                        {
                            cLogManager.LogEntry(string.Format("Could not get Owner ID for account class base: ObjectId={0}", EOID), LogLevels.Debug);
                            continue;
                        }

                        var spsFragment = FragmentRequest.GetSPSFragment(ClassIDUser, OwnerID);
                        if (spsFragment == null)
                        {
                            cLogManager.LogEntry(string.Format("User class base entry not found: ClassID={0}, FragmentId={1}", ClassIDUser, OwnerID), LogLevels.Debug);
                            continue;
                        }

                        Guid PersonID = spsFragment["ID"].getGuidFromObject();
                        // PersonID is the user fragment's ID, while ObjectID links that user to
                        // its common-class State row.
                        Guid ObjectID = spsFragment["Expression-ObjectID"].getGuidFromObject();

                        Guid[] selectedPersonObjectIds = new Guid[] { ObjectID };
                        DataTable tblCommon = FragmentRequestBase.SimpleLoad(
                            ClassIDCommon,
                            "State",
                            AsqlHelper.BuildInCondition("[Expression-ObjectID]", selectedPersonObjectIds));

                        if (tblCommon?.Rows == null || tblCommon.Rows.Count == 0)
                        {
                            cLogManager.LogEntry(string.Format("Common class base fragment not found: ClassId={0}, ObjectId={1}", ClassIDCommon, ObjectID), LogLevels.Debug);
                            continue;
                        }

                        int State = tblCommon.Rows[0]["State"].getIntFromObject();
                        cLogManager.LogEntry(string.Format("User found: ID={0}, ObjectID={1}, State={2}", PersonID, ObjectID, State), LogLevels.Debug);
                        if (State == 2023) lstPersons.Add(PersonID); 
                        else cLogManager.LogEntry("User is not active", LogLevels.Debug);
                    }
                }

                return lstPersons;
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
                return new List<Guid>();
            }
            finally
            {
                cLogManager.LogMethodEnd(CM);
            }
        }

        /// <summary>
        /// Combines owner lookup and person mapping. The license check happens inside
        /// getOwnerInfosFromDataArea, which returns an empty list when it fails.
        /// </summary>
        [Route("getOwnersFromDataArea")]
        [HttpGet]
        public async Task<List<Guid>> getOwnersFromDataArea(System.Guid DataAreaClassID)
        {
            MethodBase CM = MethodBase.GetCurrentMethod();
            cLogManager.LogMethodBegin(CM);

            try
            {
                List<cLiamUserInfo> OwnersInfo = await getOwnerInfosFromDataArea(DataAreaClassID);
                if (OwnersInfo == null)
                    return new List<Guid>();

                return getPersonsFromUsers(OwnersInfo);
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
                return new List<Guid>();
            }
            finally
            {
                cLogManager.LogMethodEnd(CM);
            }
        }

        /// <summary>
        /// Same behaviour as grantPermissionByEMail, exposed under a separate route.
        /// </summary>
        [Route("grantPermissionByEMail_Debug")]
        [HttpPost]
        public async Task<cLiamPermissionResult> grantPermissionByEMail_Debug(string UID, string EMail, int AccessType)
        {
            return await grantPermissionByEMail(UID, EMail, AccessType);
        }

        /// <summary>
        /// Grants the role given by AccessType to the person's AD account on a stored data area. It
        /// returns a result with Valid=false when the license is invalid, and null when the area or
        /// UPN cannot be resolved or on any exception. An empty AccoundId means the person's
        /// primary account is used.
        /// </summary>
        [Route("grantPermission")]
        [HttpPost]
        public async Task<cLiamPermissionResult> grantPermission(Guid DataAreaId, Guid PersonId, int AccessType, Guid AccoundId)
        {
            MethodBase CM = MethodBase.GetCurrentMethod();
            cLogManager.LogMethodBegin(CM);

            try
            {
                if (!LoadLicensingInformation(false))
                {
                    cLogManager.LogEntry("Error: License not valid", LogLevels.Error);
                    return new cLiamPermissionResult()
                    {
                        Valid = false
                    };
                }

                cGetDataAreaResult DA = await getDataAreaFromId(DataAreaId);
                if (DA == null)
                    return null;

                var UPN = GetUserPrincipalName(PersonId, AccoundId);
                if (string.IsNullOrEmpty(UPN)) return null;

                // The UPN fills both EMail and UserPrincipalName of the user passed to the
                // provider.
                cLiamUserInfo User = new cLiamUserInfo()
                {
                    EMail = UPN,
                    UserPrincipalName = UPN
                };

                // AccessType is cast straight to eLiamAccessRoles and passed to the provider.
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
        /// Same route as the four-argument form. It passes Guid.Empty, so the person's primary
        /// account is used.
        /// </summary>
        [Route("grantPermission")]
        [HttpPost]
        public async Task<cLiamPermissionResult> grantPermission(Guid DataAreaId, Guid PersonId, int AccessType)
        {
            return await grantPermission(DataAreaId, PersonId, AccessType, Guid.Empty);
        }

        /// <summary>
        /// Property names are lower-case, and the serialized response uses them as written.
        /// </summary>
        public class RevokePermissionResponse
        {
            public bool success { get; set; }
            public string error { get; set; }
        }

        /// <summary>
        /// Revokes a role from the person's account on a stored data area. Every failure returns
        /// success=false with a short reason, for example "DataArea not found" or "UPN not found".
        /// An exception's message is returned in error.
        /// </summary>
        [Route("revokePermission")]
        [HttpPost]
        public async Task<RevokePermissionResponse> revokePermission(Guid DataAreaId, Guid PersonId, int AccessType, Guid AccoundId)
        {
            MethodBase CM = MethodBase.GetCurrentMethod();
            cLogManager.LogMethodBegin(CM);

            try
            {
                if (!LoadLicensingInformation(false))
                {
                    cLogManager.LogEntry("Error: License not valid", LogLevels.Error);
                    return new RevokePermissionResponse { success = false, error = "License not valid" };
                }

                cGetDataAreaResult DA = await getDataAreaFromId(DataAreaId);
                if (DA == null)
                    return new RevokePermissionResponse { success = false, error = "DataArea not found" };

                var UPN = GetUserPrincipalName(PersonId, AccoundId);
                if (string.IsNullOrEmpty(UPN))
                    return new RevokePermissionResponse { success = false, error = "UPN not found" };

                // Checked only after the area and UPN lookups. An undefined AccessType such as
                // 9999 (assuming it is not an enum value) still performs those lookups before
                // returning "Invalid AccessType".
                if (!Enum.IsDefined(typeof(eLiamAccessRoles), AccessType))
                    return new RevokePermissionResponse { success = false, error = "Invalid AccessType" };

                var user = new cLiamUserInfo { EMail = UPN, UserPrincipalName = UPN };

                bool ok = await DA.dataArea.RevokePermissionAsync(user, (eLiamAccessRoles)AccessType);
                return new RevokePermissionResponse { success = ok, error = ok ? null : "RevokePermissionAsync failed" };
            }
            catch (Exception ex)
            {
                cLogManager.LogException(ex);
                return new RevokePermissionResponse { success = false, error = ex.Message };
            }
            finally
            {
                cLogManager.LogMethodEnd(CM);
            }
        }

        /// <summary>
        /// Delegates with Guid.Empty, so the person's primary account is used.
        /// </summary>
        [Route("revokePermission")]
        [HttpPost]
        public async Task<RevokePermissionResponse> revokePermission(Guid DataAreaId, Guid PersonId, int AccessType)
        {
            return await revokePermission(DataAreaId, PersonId, AccessType, Guid.Empty);
        }

        /// <summary>
        /// Grants a role on a data area given by composite UID. The user carries only an e-mail
        /// address and no UPN. It returns null when the area cannot be loaded.
        /// </summary>
        [Route("grantPermissionByEMail")]
        [HttpPost]
        public async Task<cLiamPermissionResult> grantPermissionByEMail(string UID, string EMail, int AccessType)
        {
            MethodBase CM = MethodBase.GetCurrentMethod();
            cLogManager.LogMethodBegin(CM);

            try
            {
                if (!LoadLicensingInformation(false))
                {
                    cLogManager.LogEntry("Error: License not valid", LogLevels.Error);
                    return new cLiamPermissionResult()
                    {
                        Valid = false
                    };
                }
                cLiamDataAreaBase DA = await getDataAreaFromUID(UID);

                if (DA == null)
                    return null;
                cLiamUserInfo User = new cLiamUserInfo()
                {
                    EMail = EMail,
                };
                return await DA.GrantPermissionAsync(User, (eLiamAccessRoles)AccessType);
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
        /// Revokes by composite UID and e-mail address. It returns false on an invalid license, an
        /// unknown area or an exception, and otherwise returns the provider's result.
        /// </summary>
        [Route("revokePermissionByEMail")]
        [HttpPost]
        public async Task<bool> revokePermissionByEMail(string UID, string EMail, int AccessType)
        {
            MethodBase CM = MethodBase.GetCurrentMethod();
            cLogManager.LogMethodBegin(CM);

            try
            {
                if (!LoadLicensingInformation(false))
                {
                    cLogManager.LogEntry("Error: License not valid", LogLevels.Error);
                    return false;
                }

                cLiamDataAreaBase DA = await getDataAreaFromUID(UID);
                if (DA == null)
                    return false;

                cLiamUserInfo User = new cLiamUserInfo()
                {
                    EMail = EMail,
                };
                return await DA.RevokePermissionAsync(User, (eLiamAccessRoles)AccessType);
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
        /// Encrypts a body string with the same crypto manager that buildProviderData decrypts
        /// with, so the result can be stored as the base fragment's Password. It returns null on an
        /// exception.
        /// </summary>
        [Route("encryptPassword")]
        [HttpPost]
        public string encryptPassword([FromBody] string Password)
        {
            MethodBase CM = MethodBase.GetCurrentMethod();
            cLogManager.LogMethodBegin(CM);

            try
            {
                return CryptoManager.Instance.EncryptDBText(Password);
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
        /// Returns the license singleton when it is valid, and null otherwise or on an exception.
        /// </summary>
        [Route("getLicenseInformation")]
        [HttpGet]
        public cLORDALIXLicenseM42ESM getLicenseInformation()
        {
            MethodBase CM = MethodBase.GetCurrentMethod();
            cLogManager.LogMethodBegin(CM);

            try
            {
                if (!LoadLicensingInformation(false))
                    return null;

                return cLORDALIXLicenseM42ESM.Instance;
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
        /// Lists the licensed modules that have a matching pickup-type row, each as a dynamic
        /// object with that row's Value added. It returns an empty list when the license is invalid
        /// or has no modules, and null when no rows match or on an exception.
        /// </summary>
        [Route("getLicensedModules")]
        [HttpGet]
        public List<dynamic> getLicensedModules()
        {
            MethodBase CM = MethodBase.GetCurrentMethod();
            cLogManager.LogMethodBegin(CM);

            try
            {
                if (!LoadLicensingInformation(false))
                    return new List<dynamic>();

                var modules = cLORDALIXLicenseM42ESM.Instance?.Modules;
                if (modules == null || !cLORDALIXLicenseM42ESM.Instance.IsValid) return new List<dynamic>();

                List<string> moduleIds = modules.Keys.Select(k => k.ToString()).ToList();

                Guid ClassID = SPSDataEngineSchemaReader.ClassGetIDFromName(constFragmentNameDataAreaTargetPickupType);
                cLogManager.LogEntry(string.Format("Addon Config class ID: {0}", ClassID), LogLevels.Debug);

                // Module keys are converted to strings for the ID IN condition. Each returned Id
                // is then used as a key into Modules again.
                var tblModules = FragmentRequestBase.SimpleLoad(ClassID, "Id, Value", AsqlHelper.BuildInCondition<string>("ID", moduleIds));
                if (tblModules?.Rows == null || tblModules.Rows.Count == 0)
                {
                    cLogManager.LogEntry(string.Format("Addon Config fragment not found: ClassID={0}", ClassID), LogLevels.Debug);
                    return null;
                }

                var retVal = new List<dynamic>();

                foreach (DataRow row in tblModules.Rows)
                {
                    Guid moduleId = row["Id"].getGuidFromObject();
                    var module = cLORDALIXLicenseM42ESM.Instance.Modules[moduleId];
                    dynamic moduleDyn = module.ToDynamic();
                    moduleDyn.Value = row["Value"].getStringFromObject("");
                    retVal.Add(moduleDyn);
                }

                return retVal;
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
        /// Resolves a principal name in three steps: the account ID (given, or the person's primary
        /// account), then that account's object ID, then the AD account's UPN. Any step that yields
        /// Guid.Empty or null ends with null.
        /// </summary>
        private string GetUserPrincipalName(Guid PersonId, Guid AccountId)
        {
            Guid myAccountId = AccountId != Guid.Empty ? AccountId : GetPrimaryAccountId(PersonId);
            if (myAccountId == Guid.Empty) return null;
            Guid eoid = GetAccountEOID(myAccountId);
            if (eoid == Guid.Empty) return null;
            return GetUserPrincipalNameFromEOID(eoid);
        }

        /// <summary>
        /// Returns the PrimaryAccount reference from the person's user fragment, or Guid.Empty when
        /// the fragment or value is missing.
        /// </summary>
        private Guid GetPrimaryAccountId(Guid PersonId)
        {
            Guid ClassID = SPSDataEngineSchemaReader.ClassGetIDFromName(constFragmentNameUserBase);
            cLogManager.LogEntry(string.Format("Data area class ID: {0}", ClassID), LogLevels.Debug);

            var FragUser = FragmentRequest.GetSPSFragment(ClassID, PersonId);
            if (FragUser == null)
            {
                cLogManager.LogEntry(string.Format("Data area fragment not found: ClassID={0}, FragmentId={1}", ClassID, PersonId), LogLevels.Debug);
                return Guid.Empty;
            }

            Guid myAccountId = FragUser["PrimaryAccount"].getGuidFromObject();
            if (myAccountId == Guid.Empty)
                cLogManager.LogEntry("Account value not found.", LogLevels.Warning);
            else
                cLogManager.LogEntry(string.Format("Account class ID: {0}", myAccountId), LogLevels.Debug);
            return myAccountId;
        }

        /// <summary>
        /// Returns the object ID of the base account fragment, which links the account to its AD
        /// class row. It returns Guid.Empty when the fragment or value is missing.
        /// </summary>
        private Guid GetAccountEOID(Guid myAccountId)
        {
            Guid ClassID = SPSDataEngineSchemaReader.ClassGetIDFromName(constFragmentNameAccountBase);
            cLogManager.LogEntry(string.Format("Data area class ID: {0}", ClassID), LogLevels.Debug);

            var FragAccount = FragmentRequest.GetSPSFragment(ClassID, myAccountId);
            if (FragAccount == null)
            {
                cLogManager.LogEntry(string.Format("Data area fragment not found: ClassID={0}, FragmentId={1}", ClassID, myAccountId), LogLevels.Debug);
                return Guid.Empty;
            }

            Guid eoid = FragAccount["Expression-ObjectId"].getGuidFromObject();
            if (eoid == Guid.Empty)
                cLogManager.LogEntry("Account EOID value not found.", LogLevels.Warning);
            else
                cLogManager.LogEntry(string.Format("Account EOID: {0}", eoid), LogLevels.Debug);
            return eoid;
        }
        
        /// <summary>
        /// Reads the UserPrincipalName from the first AD account row with this object ID. It
        /// returns null when there is no row or the value is empty.
        /// </summary>
        private string GetUserPrincipalNameFromEOID(Guid accountEoid)
        {
            Guid ClassID = SPSDataEngineSchemaReader.ClassGetIDFromName(constFragmentNameAccountAd);
            cLogManager.LogEntry(string.Format("Data area class ID: {0}", ClassID), LogLevels.Debug);

            DataTable tblAccountAD = FragmentRequestBase.SimpleLoad(ClassID, "UserPrincipalName", string.Format("[Expression-ObjectId]='{0}'", accountEoid));

            if (tblAccountAD?.Rows == null || tblAccountAD.Rows.Count == 0)
            {
                cLogManager.LogEntry(string.Format("No AD account entry list found with eoid='{0}'", accountEoid), LogLevels.Warning);
                return null;
            }

            string sUPN = tblAccountAD.Rows[0]["UserPrincipalName"].getStringFromObject("");
            if (string.IsNullOrEmpty(sUPN))
            {
                cLogManager.LogEntry("No UserPrincipalName found for AccountAd entry", LogLevels.Warning);
                return null;
            }

            return sUPN;
        }
    }
}
