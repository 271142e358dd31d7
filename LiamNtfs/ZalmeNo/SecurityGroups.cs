/*
 * Turns naming templates into security group descriptions for a folder, and creates those groups
 * in Active Directory over LDAP. GenerateNewSecurityGroups derives names from the folder's path
 * relative to its base. It fills the shared IAM_SecurityGroups list with global owner, write and
 * read groups and, under AGDLP, with domain-local groups that each nest their global counterpart.
 * GroupsAllreadyExisting checks that list against the domain, and CreateADGroup creates or looks
 * up one entry and stores its SID in UID. The LDAP methods bind with domainName, username and
 * password, which must be set first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices;
using System.Linq;
using System.Security;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using LORDALIX.Logging;
using System.Reflection;
using System.Net;
using PELRATOR;

namespace ZalmeNo
{
    public class SecurityGroups
    {
        public string domainName;
        public string username;
        /// <summary>
        /// Converted to plain text through NetworkCredential each time a directory connection is
        /// opened.
        /// </summary>
        public SecureString password;
        /// <summary>
        /// Appended to by GenerateNewSecurityGroups, which never clears it, so repeated calls
        /// accumulate group sets. Globals are added before locals, so creating the groups in list
        /// order makes each nested member exist before the group that references it.
        /// </summary>
        public List<IAM_SecurityGroup> IAM_SecurityGroups;
        public string rootUID;

        public SecurityGroups()
        {
            IAM_SecurityGroups = new List<IAM_SecurityGroup>();
        }

        /// <summary>
        /// Escapes the characters that have meaning in an LDAP search filter as a backslash plus
        /// two hex digits, so A(B)* becomes A\28B\29\2a and cannot change the filter's structure.
        /// Null or empty input is returned as is.
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            StringBuilder escaped = new StringBuilder();
            foreach (char c in value)
            {
                switch (c)
                {
                    case '\\':
                        escaped.Append(@"\5c");
                        break;
                    case '*':
                        escaped.Append(@"\2a");
                        break;
                    case '(':
                        escaped.Append(@"\28");
                        break;
                    case ')':
                        escaped.Append(@"\29");
                        break;
                    case '\0':
                        escaped.Append(@"\00");
                        break;
                    default:
                        escaped.Append(c);
                        break;
                }
            }
            return escaped.ToString();
        }

        /// <summary>
        /// Returns true when at least one listed group, other than a traverse group, already exists
        /// as a group with the same upper-cased CN anywhere under the domain root. Traverse groups
        /// are never checked, and a null list gives false.
        /// </summary>
        public bool GroupsAllreadyExisting(string ouPath) 
        {
            cLogManager.LogMethodBegin(MethodInfo.GetCurrentMethod());
            try
            {
                int count = 0;
                //check existing groups
                if (IAM_SecurityGroups != null)
                {
                    foreach (IAM_SecurityGroup secGroup in IAM_SecurityGroups)
                    {
                        if (secGroup.securityGroupType != SecurityGroupType.Traverse)
                        {	//check if already exists
                            // Each group gets its own bound entry and searcher, which are disposed
                            // once its results are counted.
                            DirectoryEntry adGroupEntryCheck = new DirectoryEntry()
                            {
                                Path = "LDAP://" + domainName,
                                Username = username,
                                Password = new NetworkCredential("", password).Password,
                                AuthenticationType = AuthenticationTypes.Secure | AuthenticationTypes.Sealing
                            };
                            // The name is upper-cased to match the CN that CreateADGroup writes. A
                            // non-zero PageSize makes the search paged, so matches beyond the
                            // server's size limit are still returned.
                            DirectorySearcher adGroupEntryCheckSearcher = new DirectorySearcher(adGroupEntryCheck)
                            {
                                Filter = "(&(CN=" + EscapeLdapFilterValue(secGroup.Name.ToUpper()) + ")(objectClass=group))",
                                PageSize = 100000
                            };

                            SearchResultCollection adGroupEntryResults = adGroupEntryCheckSearcher.FindAll();

                            count += adGroupEntryResults.Count;
                            adGroupEntryResults.Dispose();
                            adGroupEntryCheckSearcher.Dispose();
                            adGroupEntryCheck.Dispose();
                        }
                    }
                }
                // count sums the matches over all checked groups, so a single existing group is
                // enough for true.
                return count > 0;
            }
            catch (Exception ex)
            {
                cLogManager.DefaultLogger.LogException(ex, LORDALIX.Logging.LogLevels.Error);
                throw;
            }
            finally
            {
                cLogManager.LogMethodEnd(MethodInfo.GetCurrentMethod());
            }
        }

        /// <summary>
        /// Runs the same domain-wide CN lookup for a single name; only the empty string skips the
        /// query and returns false.
        /// </summary>
        public bool GroupAllreadyExisting(string CN)
        {
            cLogManager.LogMethodBegin(MethodInfo.GetCurrentMethod());
            try
            {
                int count = 0;
                //check existing groups
                if (CN != string.Empty)
                {	//check if already exists
                    DirectoryEntry adGroupEntryCheck = new DirectoryEntry()
                    {
                        Path = "LDAP://" + domainName,
                        Username = username,
                        Password = new NetworkCredential("", password).Password,
                        AuthenticationType = AuthenticationTypes.Secure | AuthenticationTypes.Sealing
                    };
                    DirectorySearcher adGroupEntryCheckSearcher = new DirectorySearcher(adGroupEntryCheck)
                    {
                        Filter = "(&(CN=" + EscapeLdapFilterValue(CN.ToUpper()) + ")(objectClass=group))",
                        PageSize = 100000
                    };

                    SearchResultCollection adGroupEntryResults = adGroupEntryCheckSearcher.FindAll();

                    count += adGroupEntryResults.Count;
                    adGroupEntryResults.Dispose();
                    adGroupEntryCheckSearcher.Dispose();
                    adGroupEntryCheck.Dispose();
                }
                return count > 0;
            }
            catch (Exception ex)
            {
                cLogManager.DefaultLogger.LogException(ex, LORDALIX.Logging.LogLevels.Error);
                throw;
            }
            finally
            {
                cLogManager.LogMethodEnd(MethodInfo.GetCurrentMethod());
            }
        }

        /// <summary>
        /// Builds the group set for newFolderPath from templates and appends it to
        /// IAM_SecurityGroups. Templates are edited in place: their naming, description and
        /// wildcard texts are overwritten with resolved values, so a template list serves one
        /// folder only. A global owner, write and read template must be present, plus the local
        /// ones under AGDLP, or First throws, and the error is logged and rethrown.
        /// </summary>
        public void GenerateNewSecurityGroups(string baseFolder, string newFolderPath, string groupPrefix, string ouPath, PermissionGroupStrategy groupPermissionStrategy, string groupTraverseTag, string groupReadTag, string groupWriteTag, string groupOwnerTag, string groupDLTag, string groupGTag, IDictionary<string, string> customTags, List<IAM_SecurityGroupTemplate> templates, int readACLPermission, int writeACLPermission, int ownerACLPermission, int loop = 0, int existingADGroupCount = 0)
        {
            cLogManager.LogMethodBegin(MethodInfo.GetCurrentMethod());
            try
            {
                    // Example: base D:\Shares and folder D:\Shares\Sales Team\Q-Reports give Sales
                    // Team\Q-Reports after trimming. That yields segments Sales_Team and
                    // Q_Reports, default path Sales_Team_Q_Reports and folder name Q_Reports.
                    string relativePath = DataArea.GetRelativePath(newFolderPath, baseFolder).Trim(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                    relativePath = relativePath.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);

                    string[] relativeSegments = relativePath.Split(new[] { Path.DirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
                    string[] sanitizedRelativeSegments = relativeSegments.Select(Helper.SanitizePathSegment).ToArray();
                    string defaultRelativePath = sanitizedRelativeSegments.Length > 0 ? string.Join("_", sanitizedRelativeSegments) : string.Empty;
                    // When the folder is the base itself there are no segments, so the name comes
                    // from the folder's last path component instead, such as Shares for D:\Shares.
                    string folderNameForPlaceholder = sanitizedRelativeSegments.Length > 0
                        ? sanitizedRelativeSegments[sanitizedRelativeSegments.Length - 1]
                        : Helper.SanitizePathSegment(Path.GetFileName(newFolderPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)));

                    foreach (var template in templates)
                    {
                        string grouptype = ""; //traverse, owner, write, etc.
                        // Types other than the four listed, and scopes other than Global and
                        // Local, leave their tag empty.
                        switch (template.Type)
                        {
                            case SecurityGroupType.Owner:
                                grouptype = groupOwnerTag;
                                break;
                            case SecurityGroupType.Write:
                                grouptype = groupWriteTag;
                                break;
                            case SecurityGroupType.Read:
                                grouptype = groupReadTag;
                                break;
                            case SecurityGroupType.Traverse:
                                grouptype = groupTraverseTag;
                                break;
                        }

                        String scopetag = ""; //local, global
                        switch (template.Scope)
                        {
                            case GroupScope.Global:
                                scopetag = groupGTag;
                                break;
                            case GroupScope.Local:
                                scopetag = groupDLTag;
                                break;
                        }

                        var tags = new Dictionary<string, string>();
                        tags.Add("PREFIX", groupPrefix);
                        tags.Add("GROUPTYPEPOSTFIX", grouptype);
                        tags.Add("SCOPETAG", scopetag);

                        // Traverse groups never get RELATIVEPATH expanded, so the literal tag
                        // stays in their texts.
                        bool allowRelativePath = template.Type != SecurityGroupType.Traverse;

                        // Order matters. NAME and RELATIVEPATH are replaced first, then custom
                        // tags, then PREFIX, GROUPTYPEPOSTFIX and SCOPETAG. Custom values may
                        // therefore contain built-in tags, and a custom key named like a built-in
                        // one takes precedence. Upper-casing last also turns any loop tag into
                        // LOOP, which ReplaceLoopTag requires.
                        template.NamingTemplate = Helper.ApplyTemplatePlaceholders(template.NamingTemplate, allowRelativePath, defaultRelativePath, sanitizedRelativeSegments, folderNameForPlaceholder)
                                                      .ReplaceTags(customTags).ReplaceTags(tags).ToUpper();

                        template.DescriptionTemplate = Helper.ApplyTemplatePlaceholders(template.DescriptionTemplate, allowRelativePath, defaultRelativePath, sanitizedRelativeSegments, folderNameForPlaceholder)
                                                      .ReplaceTags(customTags).ReplaceTags(tags).ToUpper();

                        template.WildcardTemplate = Helper.ApplyTemplatePlaceholders(template.WildcardTemplate, allowRelativePath, defaultRelativePath, sanitizedRelativeSegments, folderNameForPlaceholder)
                                                      .ReplaceTags(customTags).ReplaceTags(tags).ToUpper();
                    }

                    // With ouPath OU=Groups,DC=example,DC=com, the name GRP_SALES_OWNER_G gives
                    // technicalName CN=GRP_SALES_OWNER_G,OU=Groups,DC=example,DC=com. The int
                    // permission is cast directly to FileSystemRights flags.
                    var globalOwner = templates.First(t => t.Scope.Equals(GroupScope.Global) && t.Type.Equals(SecurityGroupType.Owner));
                    var globalOwnerIAM = new IAM_SecurityGroup
                    {
                        Name = globalOwner.NamingTemplate,
                        description = globalOwner.DescriptionTemplate,
                        technicalName = "CN=" + globalOwner.NamingTemplate + "," + ouPath,
                        targetTyp = (int)IAM_TargetType.FileSystem,
                        rights = (FileSystemRights)ownerACLPermission,
                        Scope = GroupScope.Global
                    };
                    IAM_SecurityGroups.Add(globalOwnerIAM);

                    var globalWrite = templates.First(t => t.Scope.Equals(GroupScope.Global) && t.Type.Equals(SecurityGroupType.Write));
                    var globalWriteIAM = new IAM_SecurityGroup
                    {
                        Name = globalWrite.NamingTemplate,
                        description = globalWrite.DescriptionTemplate,
                        technicalName = "CN=" + globalWrite.NamingTemplate + "," + ouPath,
                        targetTyp = (int)IAM_TargetType.FileSystem,
                        rights = (FileSystemRights)writeACLPermission,
                        Scope = GroupScope.Global
                    };
                    IAM_SecurityGroups.Add(globalWriteIAM);

                    var globalRead = templates.First(t => t.Scope.Equals(GroupScope.Global) && t.Type.Equals(SecurityGroupType.Read));
                    var globalReadIAM = new IAM_SecurityGroup
                    {
                        Name = globalRead.NamingTemplate,
                        description = globalRead.DescriptionTemplate,
                        technicalName = "CN=" + globalRead.NamingTemplate + "," + ouPath,
                        targetTyp = (int)IAM_TargetType.FileSystem,
                        rights = (FileSystemRights)readACLPermission,
                        Scope = GroupScope.Global
                    };
                    IAM_SecurityGroups.Add(globalReadIAM);

                    // Under AGDLP, each domain-local group lists its global counterpart as a
                    // member; any other strategy produces only the three global groups.
                    if (groupPermissionStrategy == PermissionGroupStrategy.AGDLP) //security groups with AGDLP strategy
                    {
                        var localOwner = templates.First(t => t.Scope.Equals(GroupScope.Local) && t.Type.Equals(SecurityGroupType.Owner));
                        var localOwnerIAM = new IAM_SecurityGroup
                        {
                            Name = localOwner.NamingTemplate,
                            description = localOwner.DescriptionTemplate,
                            technicalName = "CN=" + localOwner.NamingTemplate + "," + ouPath,
                            targetTyp = (int)IAM_TargetType.FileSystem,
                            rights = (FileSystemRights)ownerACLPermission,
                            Scope = GroupScope.Local
                        };
                        // The same global object is referenced, so the loop-number change made
                        // below to its technicalName is also seen through memberGroups.
                        localOwnerIAM.memberGroups.Add(globalOwnerIAM);
                        IAM_SecurityGroups.Add(localOwnerIAM);

                        var localWrite = templates.First(t => t.Scope.Equals(GroupScope.Local) && t.Type.Equals(SecurityGroupType.Write));
                        var localWriteIAM = new IAM_SecurityGroup
                        {
                            Name = localWrite.NamingTemplate,
                            description = localWrite.DescriptionTemplate,
                            technicalName = "CN=" + localWrite.NamingTemplate + "," + ouPath,
                            targetTyp = (int)IAM_TargetType.FileSystem,
                            rights = (FileSystemRights)writeACLPermission,
                            Scope = GroupScope.Local
                        };
                        localWriteIAM.memberGroups.Add(globalWriteIAM);
                        IAM_SecurityGroups.Add(localWriteIAM);

                        var localRead = templates.First(t => t.Scope.Equals(GroupScope.Local) && t.Type.Equals(SecurityGroupType.Read));
                        var localReadIAM = new IAM_SecurityGroup
                        {
                            Name = localRead.NamingTemplate,
                            description = localRead.DescriptionTemplate,
                            technicalName = "CN=" + localRead.NamingTemplate + "," + ouPath,
                            targetTyp = (int)IAM_TargetType.FileSystem,
                            rights = (FileSystemRights)readACLPermission,
                            Scope = GroupScope.Local
                        };
                        localReadIAM.memberGroups.Add(globalReadIAM);
                        IAM_SecurityGroups.Add(localReadIAM);

                    }
                    //replace dynamic group properties
                    foreach (IAM_SecurityGroup secGroup in IAM_SecurityGroups)
                    {
                        // instead of replacing with loop answers, just remove {{LOOP}} tags
                        secGroup.description = secGroup.description.ReplaceLoopTag(0);

                        // With loop 2, a name ending in {{_LOOP}} gets _2 in both Name and
                        // technicalName; with loop 0 the tag is removed. Descriptions always lose
                        // their loop tags without a number.
                        secGroup.Name = secGroup.Name.ReplaceLoopTag(loop);
                        secGroup.technicalName = secGroup.technicalName.ReplaceLoopTag(loop);

                        cLogManager.DefaultLogger.LogEntry(LogLevels.Info, "Security group generated: " + secGroup.technicalName);

                    }

            }
            catch (Exception ex)
            {
                cLogManager.DefaultLogger.LogException(ex, LORDALIX.Logging.LogLevels.Error);
                throw;
            }
            finally
            {
                cLogManager.LogMethodEnd(MethodInfo.GetCurrentMethod());
            }
        }






        /// <summary>
        /// Drops as many leading segments from path as startAfterPart has, ignoring one trailing
        /// separator on startAfterPart, and joins the rest. For example, D:\Shares\Sales\Docs after
        /// D:\Shares\ gives Sales\Docs. Only the segment count is used and the text is not
        /// compared, and a path with no extra segments gives an empty string.
        /// </summary>
        public static String GetRightPartOfPath(String path, String startAfterPart)
        {
            cLogManager.LogMethodBegin(MethodInfo.GetCurrentMethod());
            try
            {
                String[] partsOfThePath = path.Split(Path.DirectorySeparatorChar);

                if (startAfterPart.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    startAfterPart = startAfterPart.Substring(0, startAfterPart.Length - 1);
                }

                String[] partsOfTheStart = startAfterPart.Split(Path.DirectorySeparatorChar);

                String resultpath = String.Empty;

                if (partsOfThePath.Length > partsOfTheStart.Length)
                {
                    for (Int32 i = partsOfTheStart.Length; partsOfThePath.Length > i; i++)
                    {
                        resultpath += partsOfThePath[i] + Path.DirectorySeparatorChar;
                    }
                }

                // Removes the separator appended after the last kept segment.
                if (resultpath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    resultpath = resultpath.Substring(0, resultpath.Length - 1);
                }


                return resultpath;
            }
            catch (Exception ex)
            {
                cLogManager.DefaultLogger.LogException(ex, LORDALIX.Logging.LogLevels.Error);
                throw;
            }
            finally
            {
                cLogManager.LogMethodEnd(MethodInfo.GetCurrentMethod());
            }
        }

        /// <summary>
        /// Reads the first objectSid value of the entry, which binds to the directory and throws if
        /// the object cannot be found. The SID is returned in its S-1-... string form.
        /// </summary>
        public static string getSID(DirectoryEntry ent)
        {
            cLogManager.LogMethodBegin(MethodInfo.GetCurrentMethod());
            try
            {
                byte[] objectSid = (byte[])ent.Properties["objectSid"][0];
                var sid = new SecurityIdentifier(objectSid, 0);

                return sid.ToString();
            }
            catch (Exception ex)
            {
                cLogManager.DefaultLogger.LogException(ex, LORDALIX.Logging.LogLevels.Error);
                throw;
            }
            finally
            {
                cLogManager.LogMethodEnd(MethodInfo.GetCurrentMethod());
            }
        }


        /// <summary>
        /// Creates the group in the OU if its name is not found in the domain and returns the new
        /// entry; in both cases the group's SID is stored in secGroup.UID, but null is returned when
        /// it already existed (in whichever OU it was found).
        /// </summary>
        public DirectoryEntry CreateADGroup(string ouPath, IAM_SecurityGroup secGroup, List<UserPrincipal> users)
        {
            // The existence check uses the upper-cased name across the whole domain, the same form
            // in which the group is created below.
            cLogManager.LogMethodBegin(MethodInfo.GetCurrentMethod());
            try
            {
                //check existing config
                if (!GroupAllreadyExisting(secGroup.Name.ToUpper()))
                {
                    //Get the Domain Context path
                    DirectoryEntry adGroupEntry = new DirectoryEntry("LDAP://" + domainName + "/" + ouPath, username, new NetworkCredential("", password).Password, AuthenticationTypes.Secure | AuthenticationTypes.Sealing);

                    // The new child is bound under the OU given by ouPath, and its CN and
                    // sAMAccountName both use the upper-cased name.
                    cLogManager.DefaultLogger.LogEntry(LogLevels.Info, "Creating ad entry with CN / sAmAccountName: " + secGroup.Name.ToUpper());

                    DirectoryEntry adDEGroup = adGroupEntry.Children.Add("CN=" + secGroup.Name.ToUpper(), "group");
                    adDEGroup.Properties["sAmAccountName"].Value = secGroup.Name.ToUpper();

                    // Users are added by distinguished name, only to global groups and only when a
                    // list is passed; local groups receive their nested groups further down
                    // instead.
                    if (users != null && secGroup.Scope == GroupScope.Global) 
                    {
                        foreach (UserPrincipal user in users)
                        {
                            cLogManager.DefaultLogger.LogEntry(LogLevels.Info, "Adding member: " + user.DistinguishedName);
                            adDEGroup.Properties["member"].Add(user.DistinguishedName);
                        }
                    }

                    if (!String.IsNullOrEmpty(secGroup.description))
                    {
                        cLogManager.DefaultLogger.LogEntry(LogLevels.Info, "Setting description: " + secGroup.description);
                        adDEGroup.Properties["description"].Value = secGroup.description;
                    }                        

                    // Any scope other than Global is written with the local group type value.
                    GroupScopeValues groupType = (secGroup.Scope == GroupScope.Global) ? GroupScopeValues.Global : GroupScopeValues.Local;
                    cLogManager.DefaultLogger.LogEntry(LogLevels.Info, String.Format("Setting groupType to: {0}", groupType));
                    adDEGroup.Properties["groupType"].Value = groupType;

                    if (secGroup.Scope == GroupScope.Local)
                    {
                        // Member groups are referenced by technicalName, so each one must already
                        // exist in the directory when CommitChanges runs.
                        foreach (var memberGroup in secGroup.memberGroups)
                        {
                            cLogManager.DefaultLogger.LogEntry(LogLevels.Info, "Adding member: " + memberGroup.technicalName);
                            adDEGroup.Properties["member"].Add(memberGroup.technicalName);
                        }
                    }
                        
                    // Nothing is written until CommitChanges. The group is then reopened by its DN
                    // so that getSID can read the objectSid the directory assigned.
                    adDEGroup.CommitChanges();
                    adDEGroup.Dispose();
                    adGroupEntry.Dispose();
                    DirectoryEntry userGroupAdEntry = new DirectoryEntry("LDAP://" + domainName + "/CN =" + secGroup.Name.ToUpper() + "," +ouPath, username, new NetworkCredential("", password).Password, AuthenticationTypes.Secure | AuthenticationTypes.Sealing);
                    string SID = getSID(userGroupAdEntry);

                    cLogManager.DefaultLogger.LogEntry(LogLevels.Info, "Security group created in ad: " + secGroup.technicalName);

                    secGroup.UID = SID;
                    // The caller receives an open entry and is responsible for disposing it.
                    return userGroupAdEntry;
                }
                else
                {
                    // An existing group is found by CN anywhere in the domain, not only under
                    // ouPath, and its SID is recorded even though nothing is returned.
                    DirectoryEntry userGroupAdEntry = new DirectorySearcher(new DirectoryEntry("LDAP://" + domainName, username, new NetworkCredential("", password).Password, AuthenticationTypes.Secure | AuthenticationTypes.Sealing)) { Filter = "(&(CN=" + EscapeLdapFilterValue(secGroup.Name.ToUpper()) + ")(objectClass=group))" }.FindOne().GetDirectoryEntry();
                    string SID = getSID(userGroupAdEntry);                    
                    secGroup.UID = SID;
                }
                return null;
            }
            catch (Exception ex)
            {
                cLogManager.DefaultLogger.LogException(ex, LORDALIX.Logging.LogLevels.Error);
                throw;
            }
            finally
            {
                cLogManager.LogMethodEnd(MethodInfo.GetCurrentMethod());
            }
        }        
    }
}
