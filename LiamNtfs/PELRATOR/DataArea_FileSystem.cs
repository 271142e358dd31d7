/*
 * Scans a file share and Active Directory and turns what it finds into two XML strings that
 * callers read from DataAreasXML and SecGroupXML. Callers set the public configuration fields,
 * then call BuildRootStructureWrapper or GetRelevantADGroupsWrapper, which return a ResultToken
 * rather than throwing. Each wrapper first runs FillMatchingGroups to build the role regexes from
 * the templates and tags, then checkRequiredVariables, then the worker method. The folder walk
 * reads explicit ACL entries, resolves each SID to an AD group through the shared PrincipalContext
 * and keeps one SID per role. The group query runs an LDAP search and collects matching groups, or
 * their matching nested groups.
 */
using LORDALIX.Logging;
using VALNEMEX;
using ZalmeNo;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Serialization;



namespace PELRATOR
{

    public class DataArea_FileSystem
    {

        /// <summary>
        /// Expanded with Environment.ExpandEnvironmentVariables in the constructor; the log file is
        /// written to its Logs subfolder as LIAM.log.
        /// </summary>
        public const string constApplicationDataPath = "%ProgramData%" + "\\" + "AlveVia GmbH" + "\\" + "LIAM";


        public  string domainName = null;
        public string DomainIPAddress = null;
        public string username = null;
        /// <summary>
        /// Kept as a SecureString and turned into plain text through new NetworkCredential("",
        /// password).Password each time a connection, context, validation check or LDAP bind needs
        /// it.
        /// </summary>
        private System.Security.SecureString password = null;
        public System.Security.SecureString Password
        {
            get { return password; }
            set { password = value; }
        }
        /// <summary>
        /// Holds the last share connection opened by BuildRootStructureWrapper; a previous one is
        /// disposed before a new one is assigned, and the using block disposes the new one when the
        /// walk ends.
        /// </summary>
        private cNetworkConnection Connection = null;
        /// <summary>
        /// These four role patterns are overwritten by FillMatchingGroups at the start of every
        /// wrapper call, so values set directly by a caller are replaced. BuildRootStructure uses
        /// them as case-insensitive regular expressions against sAMAccountName.
        /// </summary>
        public string groupWildCard_Owner = null;
        public string groupWildCard_Read = null;
        public string groupWildCard_Write = null;
        public string groupWildCard_Traverse = null;

        /// <summary>
        /// Passed to Helper.ReplaceTags after the built-in placeholders have been replaced, so
        /// custom tags cannot affect {{PREFIX}}, {{SCOPETAG}} or {{GROUPTYPEPOSTFIX}}.
        /// </summary>
        public IDictionary<string, string> groupCustomTags = null;

        /// <summary>
        /// Scope tags: with the AGP strategy the G tag replaces {{SCOPETAG}}, with any other
        /// strategy the DL tag does.
        /// </summary>
        public string groupDLTag = null;
        public string groupGTag = null;
        public string groupOwnerTag = null;
        /// <summary>
        /// The role tags serve twice: as {{GROUPTYPEPOSTFIX}} in the templates and as name suffixes
        /// in SetGroupType.
        /// </summary>
        public string groupReadTag = null;
        public string groupWriteTag = null;
        public string groupTraverseTag = null;
        public string groupPrefix = null;
        public PermissionGroupStrategy groupPermissionStrategy;

        /// <summary>
        /// Inserted between parentheses in the LDAP query, so it must be a single filter term
        /// without its own outer parentheses, e.g. "cn=FS_*" gives
        /// "(&amp;(cn=FS_*)(objectClass=group))".
        /// </summary>
        public string groupLDAPFilter = null;

        /// <summary>
        /// Root folder of the walk; it is also the target passed to the share connection.
        /// </summary>
        private string startDir = null;
        public string StartDir
        {
            get { return startDir; }
            set { startDir = value; }
        }

        private string exportFolder = null;
        public string ExportFolder
        {
            get { return exportFolder; }
            set { exportFolder = value; }
        }

        /// <summary>
        /// Must hold an open domain context whenever BuildRootStructure runs, because every ACL
        /// entry is resolved through it; BuildRootStructureWrapper and GetRelevantADGroups each
        /// assign and dispose their own.
        /// </summary>
        private PrincipalContext ctx = null;

        public string ConfigID = null;


        /// <summary>
        /// check if all required variables are set
        /// </summary>
        /// <returns></returns>
        private ResultToken checkRequiredVariables()
        {
            // The checks run in a fixed order and the first failure is returned with its own error
            // id and message; resultErrorId 0 means every check passed.
            ResultToken result = new ResultToken(MethodBase.GetCurrentMethod().ToString());
            result.resultErrorId = 0;
            if (string.IsNullOrEmpty(this.ConfigID))
            {
                result.resultErrorId = (int)ReturnValues.keinConfigID;
                result.resultMessage = "Keine Config ID angegeben";
                return result;
            }
            if (string.IsNullOrEmpty(this.StartDir))
            {
                result.resultErrorId = (int)ReturnValues.keinStartDir;
                result.resultMessage = "Kein Startverzeichnis gewählt ";
                return result;
            }
            // Uses the non-short-circuit | so every operand is evaluated; the password is turned
            // into plain text first so that an empty one is caught here as missing credentials.
            if (string.IsNullOrEmpty(this.username) | string.IsNullOrEmpty(new NetworkCredential("", this.password).Password) | string.IsNullOrEmpty(this.domainName))
            {
                result.resultErrorId = (int)ReturnValues.keineAnmeldeinformationen;
                result.resultMessage = "Fehlende Anmeldeinformationen";
                return result;
            }
            
            // Because FillMatchingGroups runs before this check, these are the built regexes, not
            // the raw templates: an empty owner, write or read template fails here. The traverse
            // pattern is not required.
            if (string.IsNullOrEmpty(this.groupWildCard_Owner) | string.IsNullOrEmpty(this.groupWildCard_Read) | string.IsNullOrEmpty(this.groupWildCard_Write))
            {
                result.resultErrorId = (int)ReturnValues.keinADGruppenWildcard;
                result.resultMessage = "Keine AD Gruppen Wildcards";
                return result;
            }            
            
            if (string.IsNullOrEmpty(this.groupLDAPFilter))
            {
                result.resultErrorId = (int)ReturnValues.keinLDAPGruppenFilter;
                result.resultMessage = "Kein LDAP Gruppenfilter angegeben";
                return result;
            }
            // Required by both wrappers, although only GetRelevantADGroups uses it.
            if (string.IsNullOrEmpty(this.groupLDAPPath))
            {
                result.resultErrorId = (int)ReturnValues.keinLDAPPath;
                result.resultMessage = "Kein LDAP Pfad angegeben";
                return result;
            }

            return result;
        }


        public string groupLDAPPath = null;
      

        /// <summary>
        /// Role templates, empty by default. They may contain {{PREFIX}}, {{SCOPETAG}},
        /// {{GROUPTYPEPOSTFIX}} and custom tags; G templates are used for AGP, DL templates for
        /// other strategies, and traverse has a single template for both.
        /// </summary>
        public string groupGOwnerWildcard = String.Empty;
        public string groupGWriteWildcard = String.Empty;       
        public string groupGReadWildcard = String.Empty;
        public string groupTraverseWildcard = String.Empty;
        public string groupDLOwnerWildcard = String.Empty;
        public string groupDLWriteWildcard = String.Empty;
        public string groupDLReadWildcard = String.Empty;

        public bool console = false;
        /// <summary>
        /// Number of subfolder levels below StartDir that are listed: 1 lists only the direct
        /// children, 2 also lists their children.
        /// </summary>
        public int maxDepth = 1;
        /// <summary>
        /// Output fields: each is set only when the matching worker method finishes, and keeps its
        /// previous value if the run fails.
        /// </summary>
        public string SecGroupXML = null;
        public string DataAreasXML = null;

        /// <summary>
        /// Creates the log directory under ProgramData, starts the file logger and logs a start
        /// banner with the executing assembly's version, so each instance writes to the same log
        /// file.
        /// </summary>
        public DataArea_FileSystem() {
            string appDataLogPath = Environment.ExpandEnvironmentVariables(DataArea_FileSystem.constApplicationDataPath);
            Helper.CreatePathWithWriteAccess(appDataLogPath);
            var logPath = System.IO.Path.Combine(appDataLogPath, "Logs");
            cLogManagerFile.CreateInstance(System.IO.Path.Combine(logPath, "LIAM.log"));
            
            cLogManager.DefaultLogger.LogEntry( LogLevels.Info, "=================================================");
            cLogManager.DefaultLogger.LogEntry( LogLevels.Info, $"LIAM engine v{System.Reflection.Assembly.GetExecutingAssembly().GetName().Version } started");
        }
        private void FillMatchingGroups()
        {
            cLogManager.LogMethodBegin(MethodBase.GetCurrentMethod());
            try
            {
                // The owner template is chosen by strategy. AGP takes the G template with
                // groupGTag; any other strategy takes the DL template with groupDLTag.
                // Placeholders are then replaced and custom tags applied. For example,
                // "{{PREFIX}}_{{SCOPETAG}}_{{GROUPTYPEPOSTFIX}}" with prefix "FS", scope tag "G"
                // and owner tag "O" becomes "FS_G_O". The result is later used as a regular
                // expression, so regex metacharacters left in the template keep their regex
                // meaning.
                this.groupWildCard_Owner = Helper.ReplaceTags(((groupPermissionStrategy == PermissionGroupStrategy.AGP) ? this.groupGOwnerWildcard.Replace("{{PREFIX}}", this.groupPrefix).Replace("{{SCOPETAG}}", this.groupGTag) : this.groupDLOwnerWildcard.Replace("{{PREFIX}}", this.groupPrefix).Replace("{{SCOPETAG}}", this.groupDLTag)).Replace("{{GROUPTYPEPOSTFIX}}", this.groupOwnerTag), this.groupCustomTags);
                this.groupWildCard_Write = Helper.ReplaceTags(((groupPermissionStrategy == PermissionGroupStrategy.AGP) ? this.groupGWriteWildcard.Replace("{{PREFIX}}", this.groupPrefix).Replace("{{SCOPETAG}}", this.groupGTag) : this.groupDLWriteWildcard.Replace("{{PREFIX}}", this.groupPrefix).Replace("{{SCOPETAG}}", this.groupDLTag)).Replace("{{GROUPTYPEPOSTFIX}}", this.groupWriteTag), this.groupCustomTags);
                this.groupWildCard_Read = Helper.ReplaceTags(((groupPermissionStrategy == PermissionGroupStrategy.AGP) ? this.groupGReadWildcard.Replace("{{PREFIX}}", this.groupPrefix).Replace("{{SCOPETAG}}", this.groupGTag) : this.groupDLReadWildcard.Replace("{{PREFIX}}", this.groupPrefix).Replace("{{SCOPETAG}}", this.groupDLTag)).Replace("{{GROUPTYPEPOSTFIX}}", this.groupReadTag), this.groupCustomTags);
                // Traverse has one template for both strategies; only the scope tag differs. Its
                // default is empty, so an empty regex is produced; BuildRootStructure then matches
                // no group as traverse group.
                this.groupWildCard_Traverse = Helper.ReplaceTags(((groupPermissionStrategy == PermissionGroupStrategy.AGP) ? (this.groupTraverseWildcard.Replace("{{PREFIX}}", this.groupPrefix).Replace("{{SCOPETAG}}", this.groupGTag)) : (this.groupTraverseWildcard.Replace("{{PREFIX}}", this.groupPrefix).Replace("{{SCOPETAG}}", this.groupDLTag))).Replace("{{GROUPTYPEPOSTFIX}}", this.groupTraverseTag), this.groupCustomTags);

                cLogManager.DefaultLogger.LogEntry(LogLevels.Debug, "Owner regex: " + this.groupWildCard_Owner);
                cLogManager.DefaultLogger.LogEntry(LogLevels.Debug, "Write regex: " + this.groupWildCard_Write);
                cLogManager.DefaultLogger.LogEntry(LogLevels.Debug, "Read regex: " + this.groupWildCard_Read);
                cLogManager.DefaultLogger.LogEntry(LogLevels.Debug, "Traverse regex: " + this.groupWildCard_Traverse);
            }
            catch (Exception ex)
            {
                cLogManager.DefaultLogger.LogException( ex, LogLevels.Error);
                // Rethrown unchanged; the wrappers call this method outside their try blocks, so
                // such an error reaches the wrapper's caller instead of becoming a ResultToken.
                throw;
            }
            finally {
                cLogManager.LogMethodEnd(MethodBase.GetCurrentMethod());
            }
        }



        /// <summary>
        /// sets DataAreaXML with the structure of the selected root folder
        /// </summary>
        /// <returns></returns>
        public ResultToken BuildRootStructureWrapper()
        {
            cLogManager.LogMethodBegin(MethodBase.GetCurrentMethod());
            // Must run before checkRequiredVariables, which tests the built regexes and not the
            // templates.
            this.FillMatchingGroups();
            ResultToken result = new ResultToken(MethodBase.GetCurrentMethod().ToString());
            result.resultErrorId = 0;

            //check if required variables for analysing the root structure are set
            try //connect to domains ad
            {
                //try to connect to the Roots
                if (checkRequiredVariables().resultErrorId == 0)
                {
                    // Disposes the connection left from an earlier call before a new one replaces
                    // the field.
                    if (Connection != null) Connection.Dispose();
                    
                    cLogManager.DefaultLogger.LogEntry(LogLevels.Debug, "Establishing connection to " + this.startDir + 
                        ", User: " + this.username);
                    // The share connection and then the domain context stay open for the whole
                    // recursive walk and are disposed, in reverse order, when it ends.
                    using (cNetworkConnection NativeConnection = Connection = new cNetworkConnection(this.startDir, this.username, new NetworkCredential("", this.password).Password))
                    {
                        cLogManager.DefaultLogger.LogEntry(LogLevels.Debug, "Creating Domain Context: " + this.domainName);
                        // Assigns the shared field, so BuildRootStructure can resolve SIDs; after
                        // this block the field refers to a disposed context.
                        using (ctx = new PrincipalContext(ContextType.Domain, this.domainName, this.username, new NetworkCredential("", this.password).Password))
                        try
                        {
                            // Errors in the walk give fehlerVerzeichnisstrukturAnalysieren with
                            // the exception message; errors while opening the connection or
                            // context reach the outer catch and give fehlerWhileFileSystemGET.
                            this.BuildRootStructure(this.startDir);
                        }
                        catch (Exception ex)
                        {
                            result.resultErrorId = (int)ReturnValues.fehlerVerzeichnisstrukturAnalysieren;
                            result.resultMessage = "Fehler bei der Analyse der Verzeichnisstruktur \n " + ex.Message;
                        }
                    }
                }
                else
                {
                    // Validation is run again to return its token with the specific error id and
                    // message.
                    return checkRequiredVariables();
                }

            }
            catch (Exception ex)
            {
                cLogManager.DefaultLogger.LogException( ex, LogLevels.Error);
                result.resultErrorId = (int)ReturnValues.fehlerWhileFileSystemGET;
                result.resultMessage = "Fehler beim Ermitteln der Dateistruktur \n" + ex.Message;
            }

            finally
            {
                cLogManager.LogMethodEnd(MethodBase.GetCurrentMethod());
            }
            return result;
        }

        /// <summary>
        /// recrusively query all accessrights on the folders
        /// </summary>
        /// <param name="currentDirectory"></param>
        public void BuildRootStructure( string currentDirectory, int currentDepth = 0, DataArea dA = null)
        {
            cLogManager.LogMethodBegin(MethodBase.GetCurrentMethod());
            // True only in the outermost call, which creates the collection of folders and
            // serializes it at the end.
            bool rootFolder = false;

            try
            {

            // Listed before anything else, so an unreadable or missing start folder throws before
            // any folder entry is created.
            string[] directories = Directory.GetDirectories(currentDirectory);
                

                //if null a new dataArea will be created
                if (dA == null)
                {
                    // No collection was passed in, so this is the outermost call: the root folder
                    // itself is recorded first.
                    rootFolder = true;
                    dA = new DataArea();
                    // The root id comes from the start path, so the same start path gives the same
                    // id across runs.
                    dA.rootUID = DataArea.GetUniqueDataAreaID(currentDirectory);

                    DirectoryInfo dI = new DirectoryInfo(currentDirectory);
                    // The root entry gets Level 0 and empty parent fields, and its ACL is not
                    // read, so it never carries owner, write, read or traverse SIDs.
                    IAM_Folder firstDirectory = new IAM_Folder
                    {
                        Name = dI.Name,
                        technicalName = dI.FullName,
                        UID = DataArea.GetUniqueDataAreaID(dI.FullName),
                        Parent = string.Empty,
                        ParentUID = string.Empty,
                        CreatedDate = dI.CreationTimeUtc.ToString("s"),
                        Level = 0,
                        targetType = Convert.ToInt32(IAM_TargetType.FileSystem),
                        configurationID = this.ConfigID
                    };

                    dA.IAM_Folders.Add(firstDirectory);
                }
                // Children get the incremented depth. Example with maxDepth 2: root call 0 becomes
                // 1, children get Level 1 and recurse with 1; that call makes 2, grandchildren get
                // Level 2, and 2 < 2 stops further recursion.
                currentDepth++;
                cLogManager.DefaultLogger.LogEntry(LogLevels.Debug, $"Current folder: {currentDirectory}, Level: {currentDepth}, Subdirectories: {directories.Length }");

                foreach (var directory in directories)
                {
                    DirectoryInfo dI = new DirectoryInfo(directory);
                    IAM_Folder f = new IAM_Folder()
                    {
                        Name = dI.Name,
                        technicalName = dI.FullName,
                        UID = DataArea.GetUniqueDataAreaID(dI.FullName),
                        Parent = dI.Parent.FullName,
                        ParentUID = DataArea.GetUniqueDataAreaID(dI.Parent.FullName),
                        CreatedDate = dI.CreationTimeUtc.ToString("s"),
                        Level = currentDepth,
                        targetType = Convert.ToInt32(IAM_TargetType.FileSystem),
                        configurationID = this.ConfigID
                    };
                    
                    // Only explicit entries are read (includeInherited false), with identities as
                    // SIDs, so permissions inherited from the parent folder are not recorded on
                    // the child.
                    var acl = dI.GetAccessControl();
                    var rules = acl.GetAccessRules(true, false, typeof(SecurityIdentifier));
                    
                    cLogManager.DefaultLogger.LogEntry(LogLevels.Debug, $"Current folder: {directory}, Access Control Rules: {rules.Count }");
                    foreach (FileSystemAccessRule rule in rules)
                    {
                        // S-1-1-0 is the well-known Everyone SID; it is skipped before any
                        // directory lookup.
                        if (rule.IdentityReference.Value == "S-1-1-0")
                        {
                            continue;
                        }

                        // Returns null for SIDs that are not groups in the domain, such as user
                        // accounts, and those entries are ignored.
                        GroupPrincipal g = GroupPrincipal.FindByIdentity(ctx, IdentityType.Sid, rule.IdentityReference.Value);
                        if (g != null)
                        {
                            // Checked in the order owner, write, read, traverse, so a name
                            // matching several patterns is assigned only the first role. Several
                            // matching entries for the same role overwrite one another, so the
                            // last one in the ACL wins.
                            if (Regex.IsMatch(g.SamAccountName, this.groupWildCard_Owner, RegexOptions.IgnoreCase))
                            {
                                f.Owner = rule.IdentityReference.Value;
                                cLogManager.DefaultLogger.LogEntry(LogLevels.Debug, $"ACL on folder: {directory}, matching Owner: {g.Name}");
                            }
                            else if (Regex.IsMatch(g.SamAccountName, this.groupWildCard_Write, RegexOptions.IgnoreCase))
                            {
                                cLogManager.DefaultLogger.LogEntry(LogLevels.Debug, $"ACL on folder: {directory}, matching Write: {g.Name}");
                                f.Write = rule.IdentityReference.Value;
                            }
                            else if (Regex.IsMatch(g.SamAccountName, this.groupWildCard_Read, RegexOptions.IgnoreCase))
                            {
                                cLogManager.DefaultLogger.LogEntry(LogLevels.Debug, $"ACL on folder: {directory}, matching Read: {g.Name}");
                                f.Read = rule.IdentityReference.Value;
                            }
                            else if (!string.IsNullOrEmpty(this.groupWildCard_Traverse) && Regex.IsMatch(g.SamAccountName, this.groupWildCard_Traverse, RegexOptions.IgnoreCase))
                            {
                                cLogManager.DefaultLogger.LogEntry(LogLevels.Debug, $"ACL on folder: {directory}, matching Traverse: {g.Name}");
                                f.Traverse = rule.IdentityReference.Value;
                            }
                            else
                                cLogManager.DefaultLogger.LogEntry(LogLevels.Debug, $"No match for: {g.Name}");
                        }
                    }

                    // Each folder is added before its subfolders are walked, so the list is in
                    // depth-first pre-order with parents before children.
                    dA.IAM_Folders.Add(f);

                    if (currentDepth < maxDepth)
                    {
                        // The same collection and the incremented depth are passed down, so every
                        // level adds to one shared list.
                        this.BuildRootStructure(directory, currentDepth, dA   );
                    }
                    cLogManager.DefaultLogger.LogEntry(LogLevels.Debug, $"Max level ({maxDepth}) reached"); 
                 }
                //this is the Root
                
                if (rootFolder)
                    this.SetDataAreaXML(dA);
            }
            catch (Exception ex)
            {
                cLogManager.DefaultLogger.LogException(ex, LogLevels.Error);
                // Rethrown so a failure at any depth aborts the whole walk and reaches
                // BuildRootStructureWrapper's inner catch.
                throw ex;
            }
            finally
            {
                cLogManager.LogMethodEnd(MethodBase.GetCurrentMethod());
            }
        }

 

        /// <summary>
        /// Query ad groups from Domain
        /// </summary>
        /// <returns></returns>
        public ResultToken GetRelevantADGroupsWrapper()
        {
            cLogManager.LogMethodBegin(MethodBase.GetCurrentMethod());
            // The regexes are built here too, because validation requires them even though the
            // group query does not use them.
            this.FillMatchingGroups();
            ResultToken result = new ResultToken(System.Reflection.MethodBase.GetCurrentMethod().ToString());
            result.resultErrorId = 0;
   
            try
            {
                
                //check if required variables for analysing the root structure is set
                //try to connect to the Domain
                if (checkRequiredVariables().resultErrorId == 0)
                {
                    

                    // On success SecGroupXML holds the serialized group list; any exception
                    // becomes fehlerADGroupsGET with the message.
                    this.GetRelevantADGroups();
                    
                }
                else
                {
                    return checkRequiredVariables();

                }
            }
            catch (Exception ex)
            {
                result.resultErrorId = (int)ReturnValues.fehlerADGroupsGET;
                result.resultMessage = "Fehler Ermitteln der AD-Gruppen \n" + ex.Message;
                cLogManager.DefaultLogger.LogException( ex, LogLevels.Error);
            }
            finally
            {
                cLogManager.LogMethodEnd(MethodBase.GetCurrentMethod());
            }
            return result;
        }


        public void GetRelevantADGroups()
        {
            cLogManager.LogMethodBegin(MethodBase.GetCurrentMethod());
            try
            {

                var secGroups = new ZalmeNo.SecurityGroups();
                string ldapPath = $"LDAP://{this.domainName}/{this.groupLDAPPath}";
                cLogManager.DefaultLogger.LogEntry(LogLevels.Debug, "Connecting to LDAP using: Domain: " + domainName + 
                    ", LDAPPath: " + ldapPath +
                    ", User: " + username
                    );

                // Replaces the shared context with a new one, which is disposed below once all
                // groups have been resolved.
                this.ctx = new PrincipalContext(ContextType.Domain, this.domainName, this.username, new NetworkCredential("", password).Password);
                cLogManager.DefaultLogger.LogEntry(LogLevels.Debug, "1 " + ctx.ConnectedServer);
                cLogManager.DefaultLogger.LogEntry(LogLevels.Debug, "2 " + ctx.UserName);
                // Only logs whether the credentials validate; a false result does not stop the
                // method.
                cLogManager.DefaultLogger.LogEntry(LogLevels.Debug, "3 " + ctx.ValidateCredentials(username, new NetworkCredential("", password).Password).ToString());

                // The search root binds with the account credentials using secure authentication
                // with encryption (Secure | Sealing).
                DirectoryEntry deRoot = new DirectoryEntry()
                {
                    Path = ldapPath,
                    Username = this.username,
                    Password = new NetworkCredential(username, this.password).Password,
                    AuthenticationType = AuthenticationTypes.Secure | AuthenticationTypes.Sealing
                };
                cLogManager.DefaultLogger.LogEntry(LogLevels.Debug, "4 " + deRoot.NativeGuid);
                cLogManager.DefaultLogger.LogEntry(LogLevels.Debug, "5 " + deRoot.Path);

                var ldapQuery = $"(&({groupLDAPFilter})(objectClass=group))";
                cLogManager.DefaultLogger.LogEntry(LogLevels.Debug, "6 " + ldapQuery);

                var searcher = new DirectorySearcher(deRoot)
                {
                    Filter = ldapQuery
                };
                // A non-zero page size makes DirectorySearcher fetch results in pages, so FindAll
                // can return more entries than a single server response would hold.
                searcher.PageSize = 100000;
                cLogManager.DefaultLogger.LogEntry(LogLevels.Debug, "7 " + searcher.Filter);

                var results = searcher.FindAll();
                cLogManager.DefaultLogger.LogEntry(LogLevels.Debug, "8 " + results.Count.ToString());
  
                if (results.Count > 0)
                {
                    foreach (SearchResult objResult in results)
                    {
                        IAM_SecurityGroup sec = new IAM_SecurityGroup();
                        // Each result is read at index 0 of Name, objectSid and distinguishedname;
                        // a result missing one of them throws and ends the whole query through the
                        // catch.
                        sec.Name = objResult.Properties["Name"][0].ToString();
                        this.SetGroupType(sec);
                        // objectSid is the binary SID, read from offset 0 and turned into its
                        // string form for UID and the principal lookup.
                        SecurityIdentifier groupSID = new SecurityIdentifier(objResult.Properties["objectSid"][0] as byte[], 0);
                        sec.UID = groupSID.Value;
                        sec.technicalName = objResult.Properties["distinguishedname"][0].ToString();
                        sec.targetTyp = Convert.ToInt32(IAM_TargetType.FileSystem);
                        GroupPrincipal gp = GroupPrincipal.FindByIdentity(ctx, IdentityType.Sid, groupSID.Value);
                        sec.Scope = gp.GroupScope.Value;
                        
                        // Finds groups that match the same filter and are direct members of this
                        // group; the DN is escaped because it is placed inside a filter value.
                        var groupLDAPQuery = $"(&({groupLDAPFilter})(objectClass=group)(memberOf={EscapeLdapFilterValue(sec.technicalName)}))";
                        var groupSearcher = new DirectorySearcher(deRoot)
                        {
                            Filter = groupLDAPQuery
                        };
                        var groupResults = groupSearcher.FindAll();

                        if (groupResults.Count > 0)
                        {
                            foreach (SearchResult memberResult in groupResults)
                            {
                                IAM_SecurityGroup iSec = new IAM_SecurityGroup();
                                iSec.Name = memberResult.Properties["Name"][0].ToString();
                                this.SetGroupType(iSec);
                                SecurityIdentifier memberSID = new SecurityIdentifier(memberResult.Properties["objectSid"][0] as byte[], 0);
                                iSec.UID = memberSID.Value;
                                iSec.technicalName = memberResult.Properties["distinguishedname"][0].ToString();
                                iSec.targetTyp = Convert.ToInt32(IAM_TargetType.FileSystem);
                                // Nested groups record their containing group's SID as Parent.
                                iSec.Parent = sec.UID;
                                GroupPrincipal gpm = GroupPrincipal.FindByIdentity(ctx, IdentityType.Sid, memberSID.Value);
                                iSec.Scope = gpm.GroupScope.Value;

                                // Deduplicated by distinguished name, so the first parent found is
                                // the one kept for a group reached from several parents.
                                if (!secGroups.IAM_SecurityGroups.Any(s => s.technicalName.Equals(iSec.technicalName)))
                                {
                                    secGroups.IAM_SecurityGroups.Add(iSec);
                                    cLogManager.DefaultLogger.LogEntry(LogLevels.Debug, "Found security group: " + iSec.technicalName);
                                }

                            }
                        }
                        else
                        {

                            // The outer group is added only when no nested matching group was
                            // found. Example: filter matches A and B, and B is a member of A;
                            // processing A adds B with Parent A, processing B finds nothing nested
                            // and B is already present, so the result holds only B.
                            if (!secGroups.IAM_SecurityGroups.Any(s => s.technicalName.Equals(sec.technicalName)))
                            {
                                secGroups.IAM_SecurityGroups.Add(sec);
                                cLogManager.DefaultLogger.LogEntry(LogLevels.Debug, "Found security group: " + sec.technicalName);
                            }
                        }
                        groupResults.Dispose();
                        groupSearcher.Dispose();
                    }
                }
                // Disposed only on the success path; on an exception these objects are left to the
                // garbage collector.
                ctx.Dispose();
                deRoot.Dispose();
                searcher.Dispose();
                results.Dispose();

                this.SetSecGroupXML(secGroups);
                cLogManager.DefaultLogger.LogEntry(LogLevels.Debug, $"{secGroups.IAM_SecurityGroups.Count} AD groups retrieved with following lDAPQuery {groupLDAPFilter}");

            }
            catch (Exception ex)
            {
                cLogManager.DefaultLogger.LogException( ex, LogLevels.Error);
                throw ex;
            }
            finally
            {
                cLogManager.LogMethodEnd(MethodBase.GetCurrentMethod());
            }
        }

        /// <summary>
        /// Escapes the characters that have meaning in an LDAP filter value as \ plus two hex
        /// digits, one character at a time, so a backslash added here is never escaped again.
        /// Example: "CN=Grp (A)" becomes "CN=Grp \28A\29". Null or empty input is returned as is.
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;

            var escaped = new StringBuilder();
            foreach (char c in value)
            {
                switch (c)
                {
                    case '\\': escaped.Append("\\5c"); break;
                    case '*': escaped.Append("\\2a"); break;
                    case '(': escaped.Append("\\28"); break;
                    case ')': escaped.Append("\\29"); break;
                    case '\0': escaped.Append("\\00"); break;
                    default: escaped.Append(c); break;
                }
            }
            return escaped.ToString();
        }


        /// <summary>
        /// Serializes the data area without an XML declaration, then loads the text into an
        /// XmlDocument and stores OuterXml, so the stored string is the document as reparsed rather
        /// than the raw writer output.
        /// </summary>
        public void SetDataAreaXML(DataArea dA)
        {
            cLogManager.LogMethodBegin(MethodBase.GetCurrentMethod());
            try
            {
                XmlSerializer xmlSerializer = new XmlSerializer(typeof(DataArea));

                using (StringWriter textWriter = new StringWriter())
                {
                    XmlWriterSettings settings = new XmlWriterSettings();
                    settings.OmitXmlDeclaration = true;
                    using (XmlWriter xmlWriter = XmlWriter.Create(textWriter, settings))
                    {
                        xmlSerializer.Serialize(xmlWriter, dA);
                        XmlDocument doc = new XmlDocument();
                        doc.LoadXml(textWriter.ToString());
                        this.DataAreasXML = doc.OuterXml;
                    }
                }
            }
            catch (Exception ex)
            {
                cLogManager.DefaultLogger.LogException( ex, LogLevels.Error);
                throw ex;
            }
            finally
            {
                cLogManager.LogMethodEnd(MethodBase.GetCurrentMethod());
            }
        }

        /// <summary>
        /// Works the same way as SetDataAreaXML, storing the serialized group list in SecGroupXML.
        /// </summary>
        public void SetSecGroupXML(SecurityGroups secGroups)
        {
            cLogManager.LogMethodBegin(MethodBase.GetCurrentMethod());
            try
            {
                XmlSerializer xmlSerializer = new XmlSerializer(typeof(SecurityGroups));

                using (StringWriter textWriter = new StringWriter())
                {
                    XmlWriterSettings settings = new XmlWriterSettings();
                    settings.OmitXmlDeclaration = true;
                    using (XmlWriter xmlWriter = XmlWriter.Create(textWriter, settings))
                    {
                        xmlSerializer.Serialize(xmlWriter, secGroups);
                        XmlDocument doc = new XmlDocument();
                        doc.LoadXml(textWriter.ToString());
                        this.SecGroupXML = doc.OuterXml;
                    }
                }
            }
            catch (Exception ex)
            {
                cLogManager.DefaultLogger.LogException( ex, LogLevels.Error);
                throw ex;
            }
            finally
            {
                cLogManager.LogMethodEnd(MethodBase.GetCurrentMethod());
            }
        }

        /// <summary>
        /// Sets the role from the name suffix, checked in the order owner, read, write, traverse;
        /// the first match wins and a name with no matching suffix keeps the type's default.
        /// Example with tags "O", "R", "W": "FS_DL_Data_R" becomes Read. An empty tag matches every
        /// name, since EndsWith("") is true.
        /// </summary>
        private void SetGroupType(IAM_SecurityGroup sec)
        {
            if ( sec.Name.EndsWith(groupOwnerTag) )
            {
                sec.securityGroupType = SecurityGroupType.Owner;
            }
            else if ( sec.Name.EndsWith(groupReadTag) )
            {
                sec.securityGroupType = SecurityGroupType.Read;
            }
            else if ( sec.Name.EndsWith(groupWriteTag) )
            {
                sec.securityGroupType = SecurityGroupType.Write;
            }
            else if ( sec.Name.EndsWith(groupTraverseTag) )
            {
                sec.securityGroupType = SecurityGroupType.Traverse;
            }
        }
    }
}
