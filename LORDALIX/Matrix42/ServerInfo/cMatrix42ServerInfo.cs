/*
 * Finds the locally installed Matrix42 server and uses it to check a product license.
 * cMatrix42ServerInfo.Load reads the install folder from the registry, then reads SQL connection
 * details, product version, portal host name and HTTPS flag from the SPS.config file there; Create
 * keeps a successfully loaded instance in DefaultInstance. The license entry collects allowed
 * portal server names from the license XML. Its Validate compares them with
 * DefaultInstance.ServerName, creating DefaultInstance on first use. The license object holds the
 * same list object as its entry.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using LORDALIX.Logging;
using LORDALIX.Security;
using System.Reflection;

namespace LORDALIX.Matrix42.ServerInfo
    {
    public class cLORDALIXLicenseM42ESM : LORDALIX.Licensing.cLordalixLicenseBase
        {
        /// <summary>
        /// Holds the first instance constructed; later constructions leave it pointing at that
        /// first one.
        /// </summary>
        public static cLORDALIXLicenseM42ESM Instance;
        public List<String> portalServers = new List<string>();

        public cLORDALIXLicenseM42ESM(Guid guid) : base(guid)
            {
            if (Instance == null)
                Instance = this;
            }
        /// <summary>
        /// Assigns the new entry's list object to portalServers, so names that the entry's
        /// LoadProductInfo adds later show up here too. Each call replaces the reference with the
        /// newest entry's list.
        /// </summary>
        protected override Licensing.cLordalixLicenseBaseEntry CreateLicenseEntry()
            {
            var r = new cLORDALIXLicenseM42ESMEntry();

            this.portalServers = r.portalServers;

            return r;
            }

        }
    public class cLORDALIXLicenseM42ESMEntry : LORDALIX.Licensing.cLordalixLicenseBaseEntry
        {
        /// <summary>
        /// Returns false only when no local installation loads. An empty ServerName, which Load
        /// leaves for versions 12.1.1 and later, passes. Otherwise the lower-cased name must be
        /// listed, or a "*" entry must exist. For example, ServerName "PORTAL01" passes with a
        /// listed "portal01" or with "*", and fails when only "portal02" is listed.
        /// </summary>
        public override bool Validate()
            {
            // Create sets DefaultInstance only on success, so after a failed load the second check
            // still finds null.
            if (cMatrix42ServerInfo.DefaultInstance == null)
                cMatrix42ServerInfo.Create();

            if (cMatrix42ServerInfo.DefaultInstance == null)
                return false;

            if (!String.IsNullOrEmpty(cMatrix42ServerInfo.DefaultInstance.ServerName))
                if (!portalServers.Contains(cMatrix42ServerInfo.DefaultInstance.ServerName.ToLowerInvariant()))
                    {
                    return portalServers.Contains("*");
                    }
            return true;
            }



        /// <summary>
        /// Names are stored lower-cased and without duplicates, matching the lower-cased lookup in
        /// Validate.
        /// </summary>
        public List<string> portalServers = new List<string>();
        /// <summary>
        /// Reads the Server attribute of each Portal element under a Matrix42-ESM child of
        /// LicenseNode. Missing or empty attributes and repeats are skipped, and the method returns
        /// true even when no element matched.
        /// </summary>
        public override bool LoadProductInfo(XmlNode LicenseNode)
            {
            var pRefs = LicenseNode.SelectNodes("Matrix42-ESM/Portal");
            foreach (XmlNode pRef in pRefs)
                {
                var pId = pRef.Attributes.GetNamedItem("Server")?.Value?.ToLowerInvariant();
                if (string.IsNullOrEmpty(pId))
                    continue;
                if (portalServers.Contains(pId))
                    continue;

                portalServers.Add(pId);

                }
            return true;
            }
        }
    public class cMatrix42ServerInfo
        {
        /// <summary>
        /// Uninstall key under the 32-bit registry view of 64-bit Windows; its InstallLocation
        /// value gives the installation folder.
        /// </summary>
        private const string constRegMatrixSetup = @"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\Matrix42";
        private const string constRegMatrixSetupPath = "InstallLocation";
        private const string constSpsConfig = @"bin\SPS.config";

        public static cMatrix42ServerInfo DefaultInstance { get; private set; }
        /// <summary>
        /// Returns the loaded instance and makes it DefaultInstance, or returns null and leaves any
        /// earlier DefaultInstance in place.
        /// </summary>
        public static cMatrix42ServerInfo Create()
            {
            cMatrix42ServerInfo serverInfo = new cMatrix42ServerInfo();
            if (serverInfo.Load())
                {
                DefaultInstance = serverInfo;
                return serverInfo;
                } 
            return null;
            }
        /// <summary>
        /// The checks run in order and stop at the first failure, which is logged at Debug and Info
        /// level before returning false. They cover the registry value, an existing folder, the
        /// bin\SPS.config file, the DataLayer element and a usable connection string. Below version
        /// 12.1.1 they also cover the ServiceLayer element and its discoveryHostName. Properties
        /// set before a failure keep their values, but Create discards the object.
        /// </summary>
        public bool Load()
            {
            if (cLogManager.DefaultLogger.IsDebug)
                cLogManager.DefaultLogger.LogMethodBegin(MethodBase.GetCurrentMethod());
                
            // The outer catch turns any other exception, such as a failed registry read, into
            // false without logging. The finally writes the debug end-of-method entry on every
            // exit path, including the early returns.
            try
                {

                string PARAM_INSTALLLOCATION = null;
                {
                    // Registry.GetValue gives null both when the key is absent and, through the
                    // null default, when the value is absent; an empty string is also treated as
                    // not found.
                    object v = Microsoft.Win32.Registry.GetValue(constRegMatrixSetup, constRegMatrixSetupPath, null);
                    if (v != null)
                    {
                        PARAM_INSTALLLOCATION = v.ToString();
                        if (string.IsNullOrEmpty(PARAM_INSTALLLOCATION))
                            PARAM_INSTALLLOCATION = null;
                    }
                }

                if (PARAM_INSTALLLOCATION == null)
                    {
                    cLogManager.DefaultLogger.LogEntry(LogLevels.Debug, "Could not find M42 setup info in registry: " + constRegMatrixSetup + "/" + constRegMatrixSetupPath);
                    cLogManager.DefaultLogger.LogEntry(LogLevels.Info, "No local M42 installation found.");
                    return false;
                    }

                if (!Directory.Exists(PARAM_INSTALLLOCATION))
                    {
                    cLogManager.DefaultLogger.LogEntry(LogLevels.Debug, "M42 installation folder could not be found: " + PARAM_INSTALLLOCATION);
                    cLogManager.DefaultLogger.LogEntry(LogLevels.Info, "No valid local M42 installation found.");
                    return false;
                    }

                this.InstallationPath = PARAM_INSTALLLOCATION;


                string SpsConfig = Path.Combine(PARAM_INSTALLLOCATION, constSpsConfig);
                if (!File.Exists(SpsConfig))
                    {
                    cLogManager.DefaultLogger.LogEntry(LogLevels.Debug, "Could not find M42 configuration file: " + SpsConfig);
                    cLogManager.DefaultLogger.LogEntry(LogLevels.Info, "No valid local M42 installation found.");
                    return false;
                    }

                try
                    {
                    XmlDocument xmlConfig = new XmlDocument();
                    xmlConfig.Load(SpsConfig);

                    XmlNode xargs = xmlConfig.SelectSingleNode("configuration/update4u.SPS.DataLayer");

                    if (xargs == null)
                        {
                        cLogManager.DefaultLogger.LogEntry(LogLevels.Debug, "Could not find update4u.SPS.DataLayer entry in configuration file: " + SpsConfig);
                        cLogManager.DefaultLogger.LogEntry(LogLevels.Info, "No valid local M42 installation found.");
                        return false;
                        }

                    // check connectionString first or discoveryHostName
                    string connStr = xargs.Attributes?["databaseConnectString"]?.Value;
                    try
                        {
                        // A connection string the builder rejects jumps to the catch below. Server
                        // and database must both be present, while user name and password may stay
                        // empty. A catalog named "ProdDB" gives SqlDatabaseREF "ProdDB_REF".
                        SqlConnectionStringBuilder connectionStringBuilder = new SqlConnectionStringBuilder(connStr);
                        SqlServer = connectionStringBuilder.DataSource;
                        SqlDatabase = connectionStringBuilder.InitialCatalog;
                        SqlDatabaseREF = connectionStringBuilder.InitialCatalog+"_REF";
                        UserId = connectionStringBuilder.UserID;
                        Password = connectionStringBuilder.Password;

                        if (string.IsNullOrEmpty(SqlServer) || string.IsNullOrEmpty(SqlDatabase))
                            {
                            cLogManager.DefaultLogger.LogEntry(LogLevels.Debug, "Could not get server or database from SQL connection string.");
                            cLogManager.DefaultLogger.LogEntry(LogLevels.Info, "No valid local M42 installation found.");
                            return false;
                            }
                        }
                    catch
                        {
                        cLogManager.DefaultLogger.LogEntry(LogLevels.Debug, "Could not parse database connection string.");
                        cLogManager.DefaultLogger.LogEntry(LogLevels.Info, "No valid local M42 installation found.");
                        return false;
                        }

                    string version = xmlConfig.SelectSingleNode("configuration/update4u.SPS.Console")?.Attributes?["productVersion"]?.Value;
                    // Version compares field by field, so "12.0.3" and "12.1" continue, because an
                    // unset build sorts lower. "12.1.1" and "13.0" return success here with
                    // ServerName and IsHttps left at their defaults. A missing or unparseable
                    // version also continues.
                    if (!string.IsNullOrEmpty(version) && Version.TryParse(version, out Version m42Version) && m42Version >= new Version("12.1.1"))
                        {
                        cLogManager.DefaultLogger.LogEntry(LogLevels.Info, "Matrix42.ServiceLayer is no longer available in version 12.1.1 or higher.");

                        return true;
                        }

                    xargs = xmlConfig.SelectSingleNode("configuration/Matrix42.ServiceLayer");

                    if (xargs == null)
                        {
                        cLogManager.DefaultLogger.LogEntry(LogLevels.Debug, "Could not find Matrix42.ServiceLayer entry in configuration file: " + SpsConfig);
                        cLogManager.DefaultLogger.LogEntry(LogLevels.Info, "No valid local M42 installation found.");
                        return false;
                        }

                    ServerName = xargs.Attributes?["discoveryHostName"]?.Value;
                    if (string.IsNullOrEmpty(ServerName))
                        {
                        cLogManager.DefaultLogger.LogEntry(LogLevels.Debug, "Could not find discoveryHostName in Matrix42.ServiceLayer entry in configuration file: " + SpsConfig);
                        cLogManager.DefaultLogger.LogEntry(LogLevels.Info, "No valid local M42 installation found.");
                        return false;
                        }

                    // The comparison ignores case, so "True" or "TRUE" sets HTTPS, while a missing
                    // attribute, "1" or "yes" leaves it false.
                    string useHttps = (xargs.Attributes?["useHttps"]?.Value??"").ToUpper();
                    IsHttps = useHttps == "TRUE";


                    }
                catch(Exception ex)
                    {
                    cLogManager.DefaultLogger.LogException(ex);
                    cLogManager.DefaultLogger.LogEntry(LogLevels.Debug, "Could not load M42 configuration file: " + SpsConfig);
                    cLogManager.DefaultLogger.LogEntry(LogLevels.Info, "No valid local M42 installation found.");
                    return false;
                    }

                // Reached only on the pre-12.1.1 path after ServerName and IsHttps have been
                // filled.
                return true;
                }
            catch { return false; }
            finally
                {
                if (cLogManager.DefaultLogger.IsDebug)
                    cLogManager.DefaultLogger.LogMethodEnd(MethodBase.GetCurrentMethod());
                }
            }

        /// <summary>
        /// Load sets this only on the pre-12.1.1 path; it is the name Validate looks up in the
        /// license's portal list.
        /// </summary>
        public String ServerName { get; internal set; } = null;
        public bool IsHttps { get; internal set; } = false;

        public string SqlServer { get; private set; } = null;
        public string SqlDatabase { get; private set; } = null;
        public string SqlDatabaseREF { get; private set; } = null;

        public string InstallationPath { get; private set; } = null;

        public string UserId { get; internal set; } = null;
        public string Password { get; internal set; } = null;
        }
    }
