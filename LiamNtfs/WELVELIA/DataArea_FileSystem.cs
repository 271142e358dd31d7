/*
 * Creates a new file-system folder under a base share and sets up the Active Directory permission
 * groups for it. A caller fills the public fields (credentials, paths, tags, templates,
 * owner/reader/writer SIDs) and calls createDataArea. That method validates the fields, opens a
 * network connection to baseFolder and then runs checkFolder, createADGroups, createFolder and
 * SetTraversePermissions in that order. The steps share state through newDataArea, whose first
 * IAM_Folder is the new folder, and newSecurityGroups, which holds the generated groups and their
 * UIDs. Results come back as ResultToken objects: resultErrorId is 0 on success and a 30000-range
 * code otherwise.
 */
using System;
using System.IO;
using System.Collections.Generic;

using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using PELRATOR;
using System.DirectoryServices.AccountManagement;
using VALNEMEX;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Security;
using LORDALIX.Logging;
using ZalmeNo;


namespace WELVELIA {
    /// <summary>
    /// An instance is filled through its public fields and then run through createDataArea.
    /// Afterwards newDataArea and newSecurityGroups hold the folder model and the groups produced
    /// by that run.
    /// </summary>
    public class DataArea_FileSystem {
        /// <summary>
        /// The constructor expands this with Environment.ExpandEnvironmentVariables, so
        /// %ProgramData% becomes the machine's program-data folder; the log file goes into its Logs
        /// subfolder.
        /// </summary>
        public const string constApplicationDataPath = @"%ProgramData%\Consulting4IT GmbH\LIAM";

        /// <summary>
        /// Domain credentials used for the network connection to baseFolder, for every
        /// PrincipalContext and for group creation in newSecurityGroups. Wherever a string is
        /// needed, the SecureString is read out as plain text through NetworkCredential.
        /// </summary>
        public string domainName;
        public string username;
        public SecureString password;
        /// <summary>
        /// The last connection opened by createDataArea; the next call disposes it before storing a
        /// new one here.
        /// </summary>
        private cNetworkConnection Connection;

        /// <summary>
        /// groupPrefix is required (30004). groupOUPath is the container the groups are created in,
        /// and it forms the tail of each traverse group's CN=... technical name.
        /// </summary>
        public string groupPrefix;
        public string groupOUPath;

        /// <summary>
        /// baseFolder is the share the connection is opened to and the root from which folder
        /// levels are counted. newFolderPath is the full path of the folder to create, and
        /// newFolderParent is its parent, which must already exist.
        /// </summary>
        public string baseFolder;
        public string newFolderPath;
        public string newFolder;
        public string newFolderParent;


        /// <summary>
        /// Chooses which generated groups createFolder places on the new folder's ACL: domain-local
        /// ones for AGDLP, global ones for AGP.
        /// </summary>
        public PermissionGroupStrategy groupPermissionStrategy;
        public string groupDescriptionTemplate;
        public string groupNamingTemplate;


        /// <summary>
        /// Name suffixes passed to group generation. createADGroups also matches group names
        /// against the owner, write and read tags to decide which users become members.
        /// </summary>
        public string groupDLTag;
        public string groupGTag;
        public string groupOwnerTag;
        public string groupReadTag;
        public string groupWriteTag;
        public string groupTraverseTag;

        /// <summary>
        /// Read only by getTraverseRegex, which replaces its {{...}} placeholders.
        /// </summary>
        public string groupWildcard;

        public IDictionary<string, string> groupCustomTags;

        /// <summary>
        /// Rights handed to GenerateNewSecurityGroups for the read, write and owner groups, each
        /// held as the int value of a FileSystemRights member.
        /// </summary>
        public int ReadACLPermission = (int)FileSystemRights.ReadAndExecute;
        public int WriteACLPermission = (int)FileSystemRights.Modify;
        public int OwnerACLPermission = (int)FileSystemRights.FullControl;

        /// <summary>
        /// ownerUserSids must hold at least one entry, or checkRequiredVariables fails with 30008;
        /// the reader and writer lists may be null or empty. Each entry is resolved to a domain
        /// user, and empty strings or SIDs with no user are skipped.
        /// </summary>
        public ICollection<string> ownerUserSids;
        public ICollection<string> readerUserSids;
        public ICollection<string> writerUserSids;

        /// <summary>
        /// SetTraversePermissions walks from the direct parent's level down to this value,
        /// inclusive. A value of -1 turns traverse handling off.
        /// </summary>
        public int createTraverseGroupLvl = 0;

        /// <summary>
        /// Required by checkRequiredVariables and copied into the folder node's configurationID.
        /// </summary>
        public string ConfigID;

        private Dictionary<FileSystemRights, string> adGroupDic;

        /// <summary>
        /// Built by createDataArea. IAM_Folders[0] is the folder that every later step reads, and
        /// newSecurityGroups collects the generated groups, whose UIDs createFolder and
        /// SetTraversePermissions use.
        /// </summary>
        public ZalmeNo.DataArea newDataArea;
        public ZalmeNo.SecurityGroups newSecurityGroups;
        /// <summary>
        /// Templates passed to group generation. SetTraversePermissions needs one whose Type is
        /// Traverse, or it does nothing.
        /// </summary>
        public List<ZalmeNo.IAM_SecurityGroupTemplate> templates;

        /// <summary>
        /// Each new instance makes sure the program-data folder exists, creates the file logger for
        /// Logs\LIAM.log there and writes a start banner with the executing assembly's version.
        /// Only then is the template list set up empty.
        /// </summary>
        public  DataArea_FileSystem()
        {
            string AppDataPath = Environment.ExpandEnvironmentVariables(constApplicationDataPath);
            Helper.CreatePathWithWriteAccess(AppDataPath);
            string LogDirPath = Path.Combine(AppDataPath,"Logs");
            cLogManagerFile.CreateInstance(Path.Combine(LogDirPath, "LIAM.log"));
            cLogManager.DefaultLogger.LogEntry(LogLevels.Info, "=================================================");
            cLogManager.DefaultLogger.LogEntry(LogLevels.Info, string.Format("LIAM engine v{0} started", Assembly.GetExecutingAssembly().GetName().Version));
            templates = new List<ZalmeNo.IAM_SecurityGroupTemplate>();
        }

        /// <summary>
        /// Checks the inputs createDataArea needs, in a fixed order, and returns on the first one
        /// missing, so the token carries a single error. The order is ConfigID, credentials,
        /// groupPrefix (30004), newFolderPath (30005), newFolderParent (30006), baseFolder, then
        /// ownerUserSids (30008). Reader and writer SIDs, groupOUPath and the tags are not checked
        /// here.
        /// </summary>
        private ResultToken checkRequiredVariables()
        {
            ResultToken result = new ResultToken(MethodBase.GetCurrentMethod().ToString());
            result.resultErrorId = 0;

            if (String.IsNullOrEmpty(ConfigID)) {result.resultErrorId = (int)ReturnValues.keinConfigID; result.resultMessage = "Kein ConfigID gewählt "; return result; }
            // All three credential parts are tested. The password is read out of the SecureString
            // through NetworkCredential to test it for emptiness.
            if (String.IsNullOrEmpty(username) | String.IsNullOrEmpty(new System.Net.NetworkCredential(string.Empty, password).Password) | String.IsNullOrEmpty(domainName)) { result.resultErrorId = (int)ReturnValues.keineAnmeldeinformationen; result.resultMessage = "Fehlende Anmeldeinformationen"; return result; }
            if (String.IsNullOrEmpty(groupPrefix)) { result.resultErrorId = 30004; result.resultMessage = "Kein Gruppen Präfix angegeben"; return result; }
            if (String.IsNullOrEmpty(newFolderPath)) { result.resultErrorId = 30005; result.resultMessage = "Kein Pfad für neues Verzeichnis angegeben"; return result; }
            if (String.IsNullOrEmpty(newFolderParent)) { result.resultErrorId = 30006; result.resultMessage = "Kein Pfad für neues Übergeordnetesverzeichnis angegeben"; return result; }
            if (String.IsNullOrEmpty(baseFolder)) { result.resultErrorId = (int)ReturnValues.keinStartDir; result.resultMessage = "Kein Basisverzeichnis angegeben"; return result; }
            if (ownerUserSids == null || ownerUserSids.Count == 0) { result.resultErrorId = 30008; result.resultMessage = "Kein Verantwortlicher angegeben"; return result; }


            return result;
        }


        /// <summary>
        /// Runs the whole creation: validation, folder model, connection, existence check, AD
        /// groups, folder with ACLs and traverse groups. Exceptions in each stage are caught and
        /// mapped to a code: 30000 for the connection, 30100 for the groups, 30200 for the folder
        /// or traverse step. A folder that already exists gives 30201 and nothing is created.
        /// </summary>
        public ResultToken createDataArea()
        {
            cLogManager.LogMethodBegin(MethodBase.GetCurrentMethod());
            try
            {
                ResultToken result = new ResultToken(MethodBase.GetCurrentMethod().ToString());
                result.resultErrorId = 0;

            

                //Check required values
                if (checkRequiredVariables().resultErrorId == 0)
                {
                    // Models the new folder as a single IAM_Folder. The parent UID is derived from
                    // the parent path here, while the folder's own UID is filled in by
                    // createFolder once the directory exists.
                    newDataArea = new ZalmeNo.DataArea();

                    ZalmeNo.IAM_Folder newFolderNode = new ZalmeNo.IAM_Folder();
                    newFolderNode.configurationID = ConfigID;
                    newFolderNode.technicalName = newFolderPath;
                    newFolderNode.targetType = (int)IAM_TargetType.FileSystem;
                    newFolderNode.Parent = newFolderParent;
                    newFolderNode.ParentUID = ZalmeNo.DataArea.GetUniqueDataAreaID(newFolderParent);
                    newDataArea.IAM_Folders.Add(newFolderNode);

                    // The group container gets the same credentials, since createADGroups and
                    // SetTraversePermissions create AD groups through this instance.
                    newSecurityGroups = new ZalmeNo.SecurityGroups();
                    newSecurityGroups.username = username;
                    newSecurityGroups.domainName = domainName;
                    newSecurityGroups.password = password;

                    try
                    {
                        // Disposes a connection kept from an earlier call. The new one is stored
                        // in Connection and disposed by the using block when this run ends, so
                        // every later step runs while the share connection is open.
                        if (Connection != null) Connection.Dispose();
                        cLogManager.DefaultLogger.LogEntry(LogLevels.Info, "Establishing connection to " + baseFolder + ", User: " + username);
                        using (cNetworkConnection netConn = Connection = new cNetworkConnection(baseFolder, username, new System.Net.NetworkCredential(string.Empty, password).Password))
                        {
                            //First check folder to be added
                            if (checkFolder().resultErrorId == 0)
                            {
                                // Groups are created before the folder so that createFolder can
                                // put their SIDs on the new folder's ACL. A failure here stops the
                                // run before any directory is made.
                                try
                                {
                                    createADGroups();
                                    try
                                    {
                                        // SetTraversePermissions runs only when the folder was
                                        // created; its token then replaces the one from
                                        // createFolder, so the caller gets the traverse result.
                                        result = createFolder();
                                        try
                                        {
                                            if (result.resultErrorId == 0) result = SetTraversePermissions();
                                        }
                                        catch (Exception ex)
                                        {
                                            // Uses the same code 30200 as a folder failure; only
                                            // the message tells the two apart.
                                            result.resultErrorId = 30200;
                                            result.resultMessage = "Fehler beim setzen der Traverserechte \n" + ex.Message;
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        result.resultErrorId = 30200;
                                        result.resultMessage = "Fehler beim Erstellen der Verzeichnisse \n" + ex.Message;
                                    }


                                }
                                catch (Exception ex)
                                {
                                    result.resultErrorId = 30100;
                                    result.resultMessage = "Fehler beim Erstellen der AD Gruppen \n" + ex.Message;
                                }
                            }
                            else
                            {
                                // Runs the existence check again to hand its token back, which
                                // carries 30201 and the folder path.
                                result = checkFolder();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Set when opening the connection fails. It is also set for exceptions
                        // from checkFolder, which runs inside this block without its own handler.
                        result.resultErrorId = 30000;
                        result.resultMessage = "Fehler beim Herstellen der Verbindung \n " + ex.Message;
                    }

                }
                else
                {
                    // Validation runs a second time so the caller gets the failing token with its
                    // code and message.
                    return checkRequiredVariables();
                }

                // Holds the result of the last step that ran: the traverse token on full success,
                // otherwise the createFolder token or an error set by a catch block.
                return result;
            }
            catch (Exception e)
            {
                // Exceptions that escape the staged handlers are logged and rethrown unchanged.
                cLogManager.DefaultLogger.LogException(e, LogLevels.Error);
                throw;
            }
            finally { cLogManager.LogMethodEnd(MethodBase.GetCurrentMethod()); }
        }

        /// <summary>
        /// Gives the new folder's ancestors traverse groups, walking from the direct parent up to
        /// createTraverseGroupLvl. Each folder's ACL is searched for a group whose name matches the
        /// template's wildcard. If none is found and the naming template is not empty, a new AD
        /// group is created and granted Read on that folder alone. The direct parent's traverse
        /// group receives the new global groups, and each higher-level traverse group receives that
        /// first group.
        /// </summary>
        private ResultToken SetTraversePermissions()
        {
            cLogManager.LogMethodBegin(MethodBase.GetCurrentMethod());
            try
            {
                // Initialisierung des Ergebnisobjekts
                ResultToken result = new ResultToken(MethodBase.GetCurrentMethod().ToString())
                {
                    resultErrorId = 0
                };

                cLogManager.DefaultLogger.LogEntry(LogLevels.Debug, $"DomainName: {domainName}, Username: {username}");

                // Überprüfung der erforderlichen Variablen
                if (string.IsNullOrEmpty(domainName) || string.IsNullOrEmpty(username) || password == null)
                {
                    cLogManager.DefaultLogger.LogEntry(LogLevels.Error, "Eines der DomainContext-Parameter ist null oder leer.");
                    return result;
                }

                // Erstellen des PrincipalContext
                var principalContext = new PrincipalContext(
                    ContextType.Domain,
                    domainName,
                    username,
                    new System.Net.NetworkCredential(string.Empty, password).Password
                );
                // This one context, bound with the stored credentials, serves every group lookup
                // in this method.
                cLogManager.DefaultLogger.LogEntry(LogLevels.Debug, "PrincipalContext erfolgreich erstellt.");

                // Überprüfung von newDataArea
                if (newDataArea == null)
                {
                    cLogManager.DefaultLogger.LogEntry(LogLevels.Error, "newDataArea ist null.");
                    return result;
                }
                if (newDataArea.IAM_Folders == null || newDataArea.IAM_Folders.Count == 0)
                {
                    cLogManager.DefaultLogger.LogEntry(LogLevels.Error, "IAM_Folders ist null oder leer.");
                    return result;
                }

                // Ermittlung des neuen Verzeichnisses und des Parent-Verzeichnisses
                var newFolderInfo = new DirectoryInfo(newDataArea.IAM_Folders[0].technicalName);
                cLogManager.DefaultLogger.LogEntry(LogLevels.Debug, $"Neues Verzeichnis: {newFolderInfo.FullName}");
                // The walk starts at the folder that contains the new one; a path with no parent
                // ends the step.
                DirectoryInfo parent = newFolderInfo.Parent;
                if (parent == null)
                {
                    cLogManager.DefaultLogger.LogEntry(LogLevels.Error, "Parent-Verzeichnis ist null.");
                    return result;
                }
                cLogManager.DefaultLogger.LogEntry(LogLevels.Debug, $"Parent-Verzeichnis: {parent.FullName}");

                // Berechnung des Levels (lvl) anhand der relativen Trennzeichen
                int lvl = DataArea
                    .GetRelativePath(parent.FullName, baseFolder)
                    .Count(n => n == Path.DirectorySeparatorChar);
                // lvl is the number of separator characters in the parent's path relative to
                // baseFolder. For example, if GetRelativePath returns A\B, lvl is 1, and with
                // createTraverseGroupLvl 0 the loop handles two folders, B and then A.
                cLogManager.DefaultLogger.LogEntry(LogLevels.Debug, $"Ebene (lvl): {lvl}");

                // Überprüfung der Templates
                if (templates == null)
                {
                    cLogManager.DefaultLogger.LogEntry(LogLevels.Error, "templates ist null.");
                    return result;
                }

                // Suche nach dem für den TraverseGroup-Typ benötigten Template
                var traverseGroupTemplate = templates.FirstOrDefault(t =>
                    t.Type.Equals(SecurityGroupType.Traverse));
                // Only the first template whose Type is Traverse is used. Without one, no traverse
                // groups are looked for or made.
                if (traverseGroupTemplate == null)
                {
                    cLogManager.DefaultLogger.LogEntry(LogLevels.Error, "traverseGroupTemplate ist null.");
                    return result;
                }
                cLogManager.DefaultLogger.LogEntry(LogLevels.Debug, "traverseGroupTemplate gefunden");

                // Überprüfung der Wildcard- und NamingTemplates
                if (traverseGroupTemplate.WildcardTemplate == null)
                {
                    cLogManager.DefaultLogger.LogEntry(LogLevels.Error, "WildcardTemplate von traverseGroupTemplate ist null.");
                    return result;
                }
                cLogManager.DefaultLogger.LogEntry(LogLevels.Debug, $"traverseGroupTemplate.WildcardTemplate: {traverseGroupTemplate.WildcardTemplate}");

                if (traverseGroupTemplate.NamingTemplate == null)
                {
                    cLogManager.DefaultLogger.LogEntry(LogLevels.Error, "NamingTemplate von traverseGroupTemplate ist null.");
                    return result;
                }
                cLogManager.DefaultLogger.LogEntry(LogLevels.Debug, $"traverseGroupTemplate.NamingTemplate: {traverseGroupTemplate.NamingTemplate}");

                // Weitere Überprüfungen bezüglich baseFolder
                if (string.IsNullOrEmpty(baseFolder))
                {
                    cLogManager.DefaultLogger.LogEntry(LogLevels.Error, "baseFolder ist null oder leer.");
                    return result;
                }

                GroupPrincipal groupPrincipal = null;
                cLogManager.DefaultLogger.LogEntry(LogLevels.Debug, $"createTraverseGroupLvl: {createTraverseGroupLvl}");
                // A value of -1 switches traverse handling off entirely, and the step still
                // reports success.
                if (createTraverseGroupLvl == -1)
                {
                    cLogManager.DefaultLogger.LogEntry(LogLevels.Error, "createTraverseGroupLvl ist auf -1 gesetzt.");
                    return result;
                }

                // Iteriere rückwärts über die Verzeichnisebenen
                // The move to the parent folder is part of the loop step, so a level left with
                // continue still moves up.
                for (int curLvl = lvl; curLvl >= createTraverseGroupLvl; curLvl--, parent = parent.Parent)
                {
                    cLogManager.DefaultLogger.LogEntry(LogLevels.Debug, $"Verarbeite Ebene {curLvl}.");
                    // Stops the walk when it climbs past a root before reaching
                    // createTraverseGroupLvl.
                    if (parent == null)
                    {
                        cLogManager.DefaultLogger.LogEntry(LogLevels.Error, "Parent ist null innerhalb der Schleife.");
                        break;
                    }
                    cLogManager.DefaultLogger.LogEntry(LogLevels.Debug, "Hole ACL für Ordner: " + parent.FullName);
                    AuthorizationRuleCollection accessRules = null;
                    try
                    {
                        // Explicit and inherited entries are both read, translated to NTAccount
                        // names so groups can be looked up by name below. A folder whose ACL
                        // cannot be read is skipped.
                        accessRules = parent.GetAccessControl(AccessControlSections.Access)
                            .GetAccessRules(true, true, typeof(NTAccount));
                        cLogManager.DefaultLogger.LogEntry(LogLevels.Debug, "ACLs erfolgreich abgerufen.");
                    }
                    catch (Exception acex)
                    {
                        cLogManager.DefaultLogger.LogEntry(LogLevels.Error, "Fehler beim Abrufen der ACLs: " + acex.Message);
                        continue;
                    }
                    if (accessRules == null)
                    {
                        cLogManager.DefaultLogger.LogEntry(LogLevels.Error, "ACLs ist null.");
                    }
                    else
                    {
                        // Stays null unless an ACL entry names a matching group or a new group is
                        // created for this level.
                        GroupPrincipal parentTraverseGroup = null; 
                        // Ermittlung des relativen Pfades
                        var removedBasePath = DataArea.GetRelativePath(parent.FullName, baseFolder).Trim(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                        // The relative path is trimmed of leading and trailing separators and uses
                        // only the primary separator, so the split below yields just the folder
                        // names.
                        removedBasePath = removedBasePath.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
                        cLogManager.DefaultLogger.LogEntry(LogLevels.Debug, "relativePath vor Normalisierung: " + removedBasePath);

                        // Normalisierung der Pfadsegmente
                        var segments = removedBasePath.Split(new[] { Path.DirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
                        var normalizedSegments = segments.Select(Helper.SanitizePathSegment).ToArray();
                        // Each name goes through SanitizePathSegment and the results are joined
                        // with underscores. For a relative path Sales\Europe whose names pass
                        // unchanged, this gives Sales_Europe, and currentDirKey becomes Europe.
                        var normalizedRelativePath = normalizedSegments.Length > 0 ? string.Join("_", normalizedSegments) : string.Empty;
                        cLogManager.DefaultLogger.LogEntry(LogLevels.Debug, "relativePath nach Normalisierung: " + normalizedRelativePath);

                        // Lokales Verzeichnis bestimmen (letztes normalisiertes Element, Fallback: Ordnername)
                        var currentDirKey = (normalizedSegments.Length > 0)
                            ? normalizedSegments[normalizedSegments.Length - 1]
                            : Helper.SanitizePathSegment(Path.GetFileName(parent.FullName.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)));
                        // currentDirKey falls back to the sanitized name of the folder itself when
                        // the relative path has no segments. A failed wildcard substitution skips
                        // the level, and an empty pattern lets no ACL entry match.
                        string traverseRegex = null;
                        try
                        {
                            // Nutze den ausgelagerten Template-Substitutionsweg
                            traverseRegex = Helper.ApplyTemplatePlaceholders(traverseGroupTemplate.WildcardTemplate, true, normalizedRelativePath, normalizedSegments, currentDirKey);
                            cLogManager.DefaultLogger.LogEntry(LogLevels.Debug, "traverseRegex: " + traverseRegex);
                        }
                        catch (Exception ex)
                        {
                            cLogManager.DefaultLogger.LogEntry(LogLevels.Error, "Fehler bei der Erstellung von traverseRegex: " + ex.Message);
                            continue;
                        }

                        // Durchlaufe alle ACLs
                        foreach (FileSystemAccessRule rule in accessRules)
                        {
                            // Account names arrive as DOMAIN\name. Only the name part is kept when
                            // there is exactly one backslash; other forms are looked up unchanged.
                            string principalName = rule.IdentityReference.Value;
                            // Entferne einen etwaigen Domain-Prefix
                            string[] parts = principalName.Split('\\');
                            if (parts.Length == 2)
                            {
                                principalName = parts[1];
                            }
                            cLogManager.DefaultLogger.LogEntry(LogLevels.Debug, "Suche GroupPrincipal für: " + principalName);
                            // Accounts that resolve to no group give null and are passed over. An
                            // exception thrown by this lookup is not caught in the loop and ends
                            // the whole step.
                            GroupPrincipal gp = GroupPrincipal.FindByIdentity(principalContext, principalName);
                            if (gp != null)
                            {
                                cLogManager.DefaultLogger.LogEntry(LogLevels.Debug, "Gefundene Gruppe: " + gp.Name);
                            }
                            else
                            {
                                cLogManager.DefaultLogger.LogEntry(LogLevels.Debug, "Keine Gruppe gefunden für: " + principalName);
                            }
                            // Matching is case-insensitive and the first matching group wins; the
                            // scan stops as soon as one is found.
                            if (gp != null && !string.IsNullOrEmpty(traverseRegex) && Regex.IsMatch(gp.Name, traverseRegex, RegexOptions.IgnoreCase))
                            {
                                parentTraverseGroup = gp;
                                cLogManager.DefaultLogger.LogEntry(LogLevels.Debug, "parentTraverseGroup gesetzt: " + parentTraverseGroup.Name);
                            }

                            if (parentTraverseGroup != null)
                                break;
                           
                        }

                        // An empty naming template means a missing traverse group is left missing
                        // rather than created.
                        if (parentTraverseGroup == null &&  !traverseGroupTemplate.NamingTemplate.Equals(string.Empty) )
                        {
                            cLogManager.DefaultLogger.LogEntry(LogLevels.Debug, "Erstelle neue TraverseGroup.");
                            if (newSecurityGroups == null)
                            {
                                cLogManager.DefaultLogger.LogEntry(LogLevels.Error, "newSecurityGroups ist null.");
                                continue;
                            }
                            ZalmeNo.IAM_SecurityGroup newTraverseGroup = null;
                            // Name and description are filled from the same path values as the
                            // wildcard, before any loop tag is applied.
                            string genTraverseName = Helper.ApplyTemplatePlaceholders(traverseGroupTemplate.NamingTemplate, true, normalizedRelativePath, normalizedSegments, currentDirKey);
                            string genTraverseDescription = Helper.ApplyTemplatePlaceholders(traverseGroupTemplate.DescriptionTemplate, true, normalizedRelativePath, normalizedSegments, currentDirKey);
                            // Tries loop values from 0 upward. Each pass builds a candidate with
                            // ReplaceLoopTag, and the loop repeats while newSecurityGroups reports
                            // the upper-cased name as taken, for at most 20 candidates (0 to 19).
                            int curloop = 0;

                            // Generiere einen einzigartigen Namen für die TraverseGroup
                            do
                            {
                                try
                                {
                                    // technicalName is the distinguished name
                                    // CN=<name>,<groupOUPath>, so groupOUPath must be a
                                    // container's distinguished name.
                                    newTraverseGroup = new ZalmeNo.IAM_SecurityGroup
                                    {
                                        Name = Helper.ReplaceLoopTag(genTraverseName, curloop),
                                        description = Helper.ReplaceLoopTag(genTraverseDescription, curloop),
                                        technicalName = "CN=" + Helper.ReplaceLoopTag(genTraverseName, curloop) + "," + groupOUPath,
                                        Scope = traverseGroupTemplate.Scope
                                    };
                                    cLogManager.DefaultLogger.LogEntry(LogLevels.Debug, $"Erstellte TraverseGroup: {newTraverseGroup.Name} (Loop: {curloop})");
                                    curloop++;
                                }
                                catch (Exception ex)
                                {
                                    cLogManager.DefaultLogger.LogEntry(LogLevels.Error, "Fehler beim Erstellen von newTraverseGroup: " + ex.Message);
                                    break;
                                }
                            } while (newSecurityGroups.GroupAllreadyExisting(newTraverseGroup.Name.ToUpper()) && curloop < 20);



                            if (newTraverseGroup != null)
                            {
                                // groupOUPath is checked only once a candidate exists; without it,
                                // no group is created for this level.
                                if (string.IsNullOrEmpty(groupOUPath))
                                {
                                    cLogManager.DefaultLogger.LogEntry(LogLevels.Error, "groupOUPath ist null oder leer.");
                                    continue;
                                }

                                // A new traverse group is created and placed on the ACL only for
                                // folders below a root. At a root the level ends without a group.
                                if (parent.Parent != null)
                                {
                                    cLogManager.DefaultLogger.LogEntry(LogLevels.Debug, "Parent.Parent ist nicht null. Erstelle AD-Gruppe.");
                                    try
                                    {
                                        // Passing null for members means the traverse group starts
                                        // empty and gets its members further down.
                                        newSecurityGroups.CreateADGroup(groupOUPath, newTraverseGroup, null);
                                        cLogManager.DefaultLogger.LogEntry(LogLevels.Debug, "AD-Gruppe erstellt: " + newTraverseGroup.Name);
                                    }
                                    catch (Exception ex)
                                    {
                                        cLogManager.DefaultLogger.LogEntry(LogLevels.Error, "Fehler beim Erstellen der AD-Gruppe: " + ex.Message);
                                        continue;
                                    }
                                    // The group is read back from AD by name to get a
                                    // GroupPrincipal with its SID, for the ACL entry and for
                                    // membership changes.
                                    parentTraverseGroup = GroupPrincipal.FindByIdentity(principalContext, newTraverseGroup.Name);
                                    if (parentTraverseGroup == null)
                                    {
                                        cLogManager.DefaultLogger.LogEntry(LogLevels.Error, "parentTraverseGroup konnte nach Erstellung der Gruppe nicht gefunden werden: " + newTraverseGroup.Name);
                                        continue;
                                    }
                                    try
                                    {
                                        // Read with no inheritance or propagation applies to this
                                        // folder object only; nothing is inherited by its
                                        // children.
                                        DirectorySecurity dirSecurity = parent.GetAccessControl();
                                        dirSecurity.AddAccessRule(new FileSystemAccessRule(
                                            parentTraverseGroup.Sid,
                                            FileSystemRights.Read,
                                            InheritanceFlags.None,
                                            PropagationFlags.None,
                                            AccessControlType.Allow));
                                        cLogManager.DefaultLogger.LogEntry(LogLevels.Debug, "Setze Traverse-ACL auf: " + parent.FullName + " für " + parentTraverseGroup.DistinguishedName);
                                        parent.SetAccessControl(dirSecurity);

                                    }
                                    catch (Exception ex)
                                    {
                                        cLogManager.DefaultLogger.LogEntry(LogLevels.Error, "Fehler beim Setzen der ACL: " + ex.Message);
                                        continue;
                                    }
                                }
                                else
                                {
                                    cLogManager.DefaultLogger.LogEntry(LogLevels.Debug, "Parent.Parent ist null. Traverse-ACL kann nicht gesetzt werden.");
                                }
                            }
                        }
                        if (parentTraverseGroup != null)
                        {
                            // This holds only on the first level processed, which is the direct
                            // parent of the new folder.
                            if (curLvl == lvl)
                            {
                                cLogManager.DefaultLogger.LogEntry(LogLevels.Debug, "Verarbeite SecurityGroups bei oberster Ebene.");
                                cLogManager.DefaultLogger.LogEntry(LogLevels.Debug, "Warte 3min.");
                                // Blocks the thread for 180000 ms (three minutes) before the new
                                // groups are looked up by UID. This happens once per run, on the
                                // direct parent's level, when a traverse group was found or made
                                // there.
                                System.Threading.Thread.Sleep(180000);

                                // Only groups with global scope join the traverse group, and a
                                // group not found by its UID is skipped. Membership is saved after
                                // each added group.
                                foreach (var currentSecGroup in newSecurityGroups.IAM_SecurityGroups)
                                {
                                    if (currentSecGroup == null)
                                    {
                                        cLogManager.DefaultLogger.LogEntry(LogLevels.Error, "currentSecGroup ist null.");
                                        continue;
                                    }
                                    using (var group = GroupPrincipal.FindByIdentity(principalContext, currentSecGroup.UID))
                                    {
                                        if (group == null)
                                        {
                                            cLogManager.DefaultLogger.LogEntry(LogLevels.Debug, "GroupPrincipal nicht gefunden für UID: " + currentSecGroup.UID);
                                            continue;
                                        }
                                        if (currentSecGroup.Scope == GroupScope.Global)
                                        {
                                            try
                                            {
                                                if (!parentTraverseGroup.Members.Contains(group))
                                                {
                                                    cLogManager.DefaultLogger.LogEntry(LogLevels.Debug, "Füge " + group.DistinguishedName + " zur Traverse-Gruppe " + parentTraverseGroup.DistinguishedName + " hinzu");
                                                    parentTraverseGroup.Members.Add(group);
                                                    parentTraverseGroup.Save();
                                                }

                                            }
                                            catch (Exception ex)
                                            {
                                                cLogManager.DefaultLogger.LogEntry(LogLevels.Error, "Fehler beim Hinzufügen der Gruppe: " + ex.Message);
                                                continue;
                                            }
                                        }
                                    }
                                }
                                // Remembers the direct parent's traverse group. Since
                                // groupPrincipal is not reassigned afterwards, this same group is
                                // added to the traverse group of every higher level.
                                groupPrincipal = parentTraverseGroup;
                            }
                            else
                            {
                                //Make group created below part of new group
                                if (groupPrincipal != null && parentTraverseGroup != null)
                                {
                                    // When the direct parent had no traverse group, groupPrincipal
                                    // is null and higher levels get no new member. A traverse
                                    // group that already holds it is left unchanged.
                                    try
                                    {
                                        if (!parentTraverseGroup.Members.Contains(groupPrincipal))
                                        {
                                            cLogManager.DefaultLogger.LogEntry(LogLevels.Debug, "Füge " + groupPrincipal.DistinguishedName + " zur Traverse-Gruppe " + parentTraverseGroup.DistinguishedName + " hinzu");
                                            parentTraverseGroup.Members.Add(groupPrincipal);
                                            parentTraverseGroup.Save();
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        cLogManager.DefaultLogger.LogEntry(LogLevels.Error, "Fehler beim Hinzufügen der Traverse-Gruppe: " + ex.Message);
                                        continue;
                                    }
                                }
                            }
                            try
                            {
                                // Saved again whether or not members changed; a save failure is
                                // logged and the walk continues.
                                parentTraverseGroup.Save();
                                cLogManager.DefaultLogger.LogEntry(LogLevels.Debug, "parentTraverseGroup gespeichert: " + parentTraverseGroup.Name);
                            }
                            catch (Exception ex)
                            {
                                cLogManager.DefaultLogger.LogEntry(LogLevels.Error, "Fehler beim Speichern der parentTraverseGroup: " + ex.Message);
                            }
                        }
                        else
                        {
                            cLogManager.DefaultLogger.LogEntry(LogLevels.Debug, "parentTraverseGroup ist null.");
                        }
                    }
                }
                // Reached whenever the walk ends without an exception, so the token still carries
                // 0.
                return result;
            }
            catch (Exception e)
            {
                cLogManager.DefaultLogger.LogException(e, LogLevels.Error);
                throw;
            }
            finally { cLogManager.LogMethodEnd(MethodBase.GetCurrentMethod()); }
        }

        /// <summary>
        /// Reports 30201 with the path when the new folder already exists, otherwise 0. It needs
        /// newDataArea with at least one folder, so it can only run after createDataArea has built
        /// the model.
        /// </summary>
        private ResultToken checkFolder()
        {
            cLogManager.LogMethodBegin(MethodBase.GetCurrentMethod());
            try
            {
                ResultToken result = new ResultToken(MethodBase.GetCurrentMethod().ToString());
                result.resultErrorId = 0;

                if (Directory.Exists(newDataArea.IAM_Folders[0].technicalName))
                {
                    result.resultMessage = "New folder " + newDataArea.IAM_Folders[0].technicalName + " already exists";
                    result.resultErrorId = 30201;
                }

                return result;
            }
            catch (Exception e)
            {
                cLogManager.DefaultLogger.LogException(e, LogLevels.Error);
                throw;
            }
            finally { cLogManager.LogMethodEnd(MethodBase.GetCurrentMethod()); }
        }

        /// <summary>
        /// Creates the directory under an existing parent, records its UID, grants the generated
        /// groups their rights and finally denies Everyone deletion of the folder. A missing parent
        /// gives 30202 and nothing is created. Directory.CreateDirectory does not fail on an
        /// existing target, so that case rests on checkFolder running first.
        /// </summary>
        private ResultToken createFolder()
        {
            cLogManager.LogMethodBegin(MethodBase.GetCurrentMethod());
            try
            {
                ResultToken result = new ResultToken(MethodBase.GetCurrentMethod().ToString());
                result.resultErrorId = 0;

                if (!Directory.Exists(newFolderParent))
                {
                    result.resultMessage = "Übergeordnetesverzeichnis " + newDataArea.IAM_Folders[0].Parent + " des neuen Ordners " + newDataArea.IAM_Folders[0].technicalName + " existiert nicht";
                    result.resultErrorId = 30202;

                    return result;
                }

                cLogManager.DefaultLogger.LogEntry(LogLevels.Debug, "Creating folder: " + newDataArea.IAM_Folders[0].technicalName);

                DirectoryInfo dirInfo = Directory.CreateDirectory(newDataArea.IAM_Folders[0].technicalName);
                // The UID is derived from the full path returned by CreateDirectory, not from the
                // path as given.
                newDataArea.IAM_Folders[0].UID = ZalmeNo.DataArea.GetUniqueDataAreaID(dirInfo.FullName);

                for (int i = 0; newSecurityGroups.IAM_SecurityGroups.Count > i; i++)
                {
                    ZalmeNo.IAM_SecurityGroup iamGroup = newSecurityGroups.IAM_SecurityGroups[i];
                    // Each group's UID is parsed as a SID string. A UID in any other form makes
                    // SecurityIdentifier throw, which createDataArea reports as 30200.
                    var groupIdentity = new SecurityIdentifier(iamGroup.UID);
                    // With AGDLP only domain-local groups are put on the folder ACL; with AGP
                    // only global groups. Other groups get no direct folder rights.
                    if (
                            (groupPermissionStrategy == PermissionGroupStrategy.AGDLP && iamGroup.Scope == System.DirectoryServices.AccountManagement.GroupScope.Local) || 
                            (groupPermissionStrategy == PermissionGroupStrategy.AGP && iamGroup.Scope == System.DirectoryServices.AccountManagement.GroupScope.Global)
                        )

                        ZalmeNo.DataArea.AddDirectorySecurity(newDataArea.IAM_Folders[0].baseFolder, newDataArea.IAM_Folders[0].technicalName, groupIdentity, iamGroup.rights, AccessControlType.Allow);
                }

                // Deny entries take precedence over the allow entries just added, so no group,
                // owners included, gets Delete on this folder object through its own ACL.
                AddDirectorySecurityACLDenyFolderDeletion(newDataArea.IAM_Folders[0].technicalName);
                result.resultErrorId = 0;
                result.resultMessage = "Verzeichnis erfolgreich erstellt";

                return result;
            }
            catch (Exception e)
            {
                cLogManager.DefaultLogger.LogException(e, LogLevels.Error);
                throw;
            }
            finally { cLogManager.LogMethodEnd(MethodBase.GetCurrentMethod()); }
        }

        /// <summary>
        /// Adds one explicit Deny Delete entry for the Everyone SID (WorldSid) with no inheritance,
        /// so it covers the folder itself and not its contents. Exceptions are not caught here and
        /// reach createFolder's caller.
        /// </summary>
        private void AddDirectorySecurityACLDenyFolderDeletion(string technicalName)
        {
            cLogManager.LogMethodBegin(MethodBase.GetCurrentMethod());

            DirectoryInfo myDirInfo = new DirectoryInfo(technicalName);
            DirectorySecurity dSecurity = myDirInfo.GetAccessControl();
            SecurityIdentifier everyone = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
            dSecurity.AddAccessRule(new FileSystemAccessRule(everyone, FileSystemRights.Delete, InheritanceFlags.None, PropagationFlags.None, AccessControlType.Deny));
            myDirInfo.SetAccessControl(dSecurity);
            cLogManager.LogMethodEnd(MethodBase.GetCurrentMethod());
        }

        /// <summary>
        /// Generates the group set for the new folder and creates it in AD. Generation repeats with
        /// a rising retry counter until none of the names exists under groupOUPath; after 1000
        /// tries (0 to 999) without a free set, it throws. Owner, writer and reader SIDs are then
        /// resolved to users, and each group is created with the users its name suffix selects.
        /// </summary>
        private void createADGroups() {
            cLogManager.LogMethodBegin(MethodBase.GetCurrentMethod());
            try {
                adGroupDic = new Dictionary<FileSystemRights, string>();
                int iRetry = 0;

                do {
                    // The list is cleared on each pass so only the set from the latest retry value
                    // remains, not a mix of attempts.
                    newSecurityGroups.IAM_SecurityGroups.Clear();
                    newSecurityGroups.GenerateNewSecurityGroups(baseFolder, 
                        newDataArea.IAM_Folders[0].technicalName, 
                        groupPrefix, 
                        groupOUPath, 
                        groupPermissionStrategy, 
                        groupTraverseTag,
                        groupReadTag, 
                        groupWriteTag, 
                        groupOwnerTag, 
                        groupDLTag, 
                        groupGTag, 
                        groupCustomTags, 
                        templates, 
                        ReadACLPermission, 
                        WriteACLPermission, 
                        OwnerACLPermission, 
                        iRetry,
                        0);


                    iRetry += 1;

                } while (newSecurityGroups.GroupsAllreadyExisting(groupOUPath) && iRetry < 1000);

                // Thrown only when the loop ended because the counter reached 1000 and the last
                // set still collides.
                if (newSecurityGroups.GroupsAllreadyExisting(groupOUPath) && !(iRetry < 1000))
                {
                    throw new Exception("Unique AD Group could not be generated after 1000 iterations");
                }

                // Each SID list is resolved once before the loop, so lookups are not repeated when
                // several groups share a list.
                List<UserPrincipal> currentOwners = getUserPrincipalBySid(ownerUserSids);
                List<UserPrincipal> currentWriters = getUserPrincipalBySid(writerUserSids);
                List<UserPrincipal> currentReaders = getUserPrincipalBySid(readerUserSids);

                for (int i = 0; newSecurityGroups.IAM_SecurityGroups.Count > i; i++) {
                    List<UserPrincipal> currentUsers;

                    // Suffixes are compared upper-cased in the order owner, write, read, and the
                    // first match decides. If one tag is a suffix of another, the earlier check in
                    // this order takes precedence. A name ending in none of them is created with
                    // no members.
                    if (newSecurityGroups.IAM_SecurityGroups[i].Name.ToUpper().EndsWith(groupOwnerTag.ToUpper()))
                        currentUsers = currentOwners;
                    else if (newSecurityGroups.IAM_SecurityGroups[i].Name.ToUpper().EndsWith(groupWriteTag.ToUpper()))
                        currentUsers = currentWriters;
                    else if (newSecurityGroups.IAM_SecurityGroups[i].Name.ToUpper().EndsWith(groupReadTag.ToUpper()))
                        currentUsers = currentReaders;
                    else
                        currentUsers = null;

                    newSecurityGroups.CreateADGroup(groupOUPath, newSecurityGroups.IAM_SecurityGroups[i], currentUsers);

                }

            } catch (Exception ex) {
                cLogManager.DefaultLogger.LogException(ex, LogLevels.Error);
                throw;
            } finally { cLogManager.LogMethodEnd(MethodBase.GetCurrentMethod()); }

        }
        /// <summary>
        /// Turns SIDs into distinct domain users. A null list gives an empty list, empty strings
        /// and SIDs with no user are skipped, and a user already present by DistinguishedName is
        /// not added twice.
        /// </summary>
        private List<UserPrincipal> getUserPrincipalBySid(ICollection<string> UserSids) {
            cLogManager.LogMethodBegin(MethodBase.GetCurrentMethod());
            try {
                List<UserPrincipal> usersPrincipal = new List<UserPrincipal>();

                if (UserSids != null) {
                    foreach (var sid in UserSids) {
                        if (!string.IsNullOrEmpty(sid)) {
                            UserPrincipal user = getUserPrincipalBySid(sid);
                            if (user != null && !usersPrincipal.Any(item => item.DistinguishedName == user.DistinguishedName))
                            {
                                usersPrincipal.Add(user);
                            }
                        }
                    }
                }

                return usersPrincipal;
            } catch (Exception ex) {
                cLogManager.DefaultLogger.LogException(ex, LogLevels.Error);
                throw;
            } finally { cLogManager.LogMethodEnd(MethodBase.GetCurrentMethod()); }
        }
        /// <summary>
        /// Looks up one user by SID in a new domain PrincipalContext built from the stored
        /// credentials; the result is null when no user has that SID.
        /// </summary>
        private UserPrincipal getUserPrincipalBySid(string sid) {
            cLogManager.LogMethodBegin(MethodBase.GetCurrentMethod());
            try {
                PrincipalContext context = new PrincipalContext(ContextType.Domain, domainName, username, new System.Net.NetworkCredential(string.Empty, password).Password);
                return UserPrincipal.FindByIdentity(context, IdentityType.Sid, sid);

            } catch (Exception ex) {
                cLogManager.DefaultLogger.LogException(ex, LogLevels.Error);
                throw;
            } finally { cLogManager.LogMethodEnd(MethodBase.GetCurrentMethod()); }
        }
        
        /// <summary>
        /// Builds a pattern from groupWildcard by putting groupPrefix, the domain-local tag and the
        /// traverse tag into the {{PREFIX}}, {{SCOPETAG}} and {{GROUPTYPEPOSTFIX}} placeholders.
        /// For example, {{PREFIX}}_.*{{GROUPTYPEPOSTFIX}} with prefix P and traverse tag T gives
        /// P_.*T.
        /// </summary>
        private string getTraverseRegex()
        {
            return groupWildcard.Replace("{{PREFIX}}", groupPrefix).Replace("{{SCOPETAG}}", groupDLTag).Replace("{{GROUPTYPEPOSTFIX}}", groupTraverseTag);
        }
    }
    

}
