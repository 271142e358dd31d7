/*
 * Wraps Microsoft Graph endpoints for Teams groups, users, group membership, drives, drive items,
 * channels and item permissions behind async methods on one class. Each method fills a relative
 * URL template by string replacement, hands it to the shared cMsGraphBase (which performs the HTTP
 * call, optionally with a body object), and wraps the returned result in a typed cMsGraphResult or
 * cMsGraphCollection object. Base.ResetError is called at the start of each request method, and
 * exceptions are logged through cLogManager rather than rethrown, so null or false is the common
 * failure signal. Team cloning is a two-step flow: a POST that returns an operation reference,
 * then polling through GetOperationResult until the operation reaches a final state or the
 * attempts run out. Result objects carry their drive, team or item context forward so later calls
 * can build URLs from them.
 */
using LORDALIX.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web;

namespace LORDALIX.MsGraph
{
    /// <summary>
    /// Holds no state of its own beyond the Base connection, so one instance can serve any number
    /// of calls as long as Base itself allows that.
    /// </summary>
    public class cMsGraphSharepoint
    {
        // Implements the Sharepoint basic functions of the Microsoft Graph API:
        // https://learn.microsoft.com/en-us/graph/api/resources/sharepoint?view=graph-rest-1.0

        public bool IsOnline { get { if (Base == null) return false; else return Base.IsOnline; } }

        /// <summary>
        /// Set only through the constructor; every request method dereferences it without a null
        /// check, so a null Base makes those calls throw before their try block, except where the
        /// first use sits inside one.
        /// </summary>
        public cMsGraphBase Base { get; private set; } = null;


        /// <summary>
        /// The instance is not usable for requests until a non-null cMsGraphBase is passed here;
        /// IsOnline reports false while Base is null.
        /// </summary>
        public cMsGraphSharepoint(cMsGraphBase Base)
        {
            this.Base = Base;
        }


        // Microsoft Teams

        public const string constMsGraphTeamsList = "groups/?$filter=resourceProvisioningOptions/Any(x:x eq 'Team')&$select=id,displayName";


        // Microsoft Teams: Read Teams by List

        public async Task<cMsGraphCollectionGroups> RequestTeamsListAsync()
        {
            // Reset first so the error state on Base reflects only this request.
            Base.ResetError();
            try
            {
                // The query keeps groups whose resourceProvisioningOptions contain 'Team' and
                // selects only id and displayName, so the group objects built below carry just
                // those two fields from this call.
                cMsGraphResultList Result = await Base.RequestListAsync(constMsGraphTeamsList, true, false, true, false);
                if (Result != null)
                {
                    // Result.Count is only the initial capacity; every entry is added, so the
                    // final count equals the result count.
                    cMsGraphCollectionGroups RetVal = new cMsGraphCollectionGroups(Result.Count);
                    foreach (cMsGraphResultBase Entry in Result)
                    {
                        cMsGraphResultGroup Group = new cMsGraphResultGroup(Entry);
                        RetVal.Add(Group);
                    }
                    return RetVal;
                }
            }
            catch (Exception E)
            {
                // Any exception is swallowed after logging, so callers see the same null as for an
                // empty reply from Base and cannot tell the two apart.
                cLogManager.LogException(E);
            }
            return null;
        }


        // Microsoft Teams: Read Team by ID

        public const string constMsGraphGroupInfo = "groups/{id}";

        public async Task<cMsGraphResultGroup> RequestGroupInfoAsync(string ID)
        {
            Base.ResetError();
            try
            {
                // ID is inserted verbatim; a null ID makes string.Replace drop the placeholder,
                // giving the request "groups/".
                string strRequest = constMsGraphGroupInfo.Replace("{id}", ID);
                cMsGraphResultBase Result = await Base.RequestAsync(strRequest);
                if (Result != null)
                    return new cMsGraphResultGroup(Result);
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
            }

            return null;
        }
        #region Microsoft Teams: Clone Team

        /// <summary>
        /// Request body for POST teams/{id}/clone; the four string properties are left out of the
        /// JSON when null, while Visibility is always written, defaulting to Private when not set.
        /// </summary>
        public class CloneTeamRequest
        {
            [JsonProperty("displayName", NullValueHandling = NullValueHandling.Ignore)]
            public string DisplayName { get; set; }

            [JsonProperty("description", NullValueHandling = NullValueHandling.Ignore)]
            public string Description { get; set; }

            [JsonProperty("mailNickname", NullValueHandling = NullValueHandling.Ignore)]
            public string MailNickname { get; set; }

            [JsonProperty("partsToClone", NullValueHandling = NullValueHandling.Ignore)]
            public string PartsToClone { get; set; }

            [JsonProperty("visibility")]
            [JsonConverter(typeof(StringEnumConverter))]
            public TeamVisibilityType Visibility { get; set; }

            /// <summary>
            /// Flag values are distinct powers of two so parts can be combined with bitwise OR;
            /// SetClonableParts turns a combination into the comma-separated string Graph expects.
            /// </summary>
            [Flags]
            public enum ClonableTeamParts
            {
                None = 0,
                [JsonProperty("apps")]
                Apps = 1,
                [JsonProperty("tabs")]
                Tabs = 2,
                [JsonProperty("settings")]
                Settings = 4,
                [JsonProperty("channels")]
                Channels = 8,
                [JsonProperty("members")]
                Members = 16
            }

            /// <summary>
            /// Members take the default values 0, 1 and 2 in declaration order, so an unset
            /// Visibility is Private.
            /// </summary>
            [JsonConverter(typeof(StringEnumConverter))]
            public enum TeamVisibilityType
            {
                [JsonProperty("private")]
                Private,
                [JsonProperty("public")]
                Public,
                [JsonProperty("hiddenMembership")]
                HiddenMembership
            }
            /// <summary>
            /// Builds PartsToClone in a fixed order regardless of how the flags were combined, for
            /// example Channels | Apps (value 9) gives "apps,channels".
            /// </summary>
            public void SetClonableParts(ClonableTeamParts parts)
            {

                var clonableParts = new List<string>();

                if (parts.HasFlag(ClonableTeamParts.Apps))
                    clonableParts.Add("apps");
                if (parts.HasFlag(ClonableTeamParts.Tabs))
                    clonableParts.Add("tabs");
                if (parts.HasFlag(ClonableTeamParts.Settings))
                    clonableParts.Add("settings");
                if (parts.HasFlag(ClonableTeamParts.Channels))
                    clonableParts.Add("channels");
                if (parts.HasFlag(ClonableTeamParts.Members))
                    clonableParts.Add("members");

                // With None no flag matches and the result is an empty string, not null, so
                // partsToClone is still written to the JSON.
                this.PartsToClone = string.Join(",", clonableParts);
            }
        }
       
        /// <summary>
        /// The {id} placeholder is filled with the source team's ID.
        /// </summary>
        public const string constMsGraphTeamClone = "teams/{id}/clone";


        // Microsoft Teams: Clone Team

        public async Task<cMsGraphResultBase> CloneTeam(string ID, CloneTeamRequest cloneTeamRequest)
        {
            // GetOperationResult resets the error state again when polling begins.
            Base.ResetError();

            try
            {   
                string strRequest = constMsGraphTeamClone.Replace("{id}", ID);
                // Sends cloneTeamRequest as the POST body; the Result field of the reply is then
                // used as the URL to poll.
                cMsGraphResultBase Result = await Base.RequestAsync(strRequest, false, HTTP.eHttpMethod.post, cloneTeamRequest);

                // If Base returned null, reading Result.Result throws, which is caught below and
                // logged, so the method returns null without polling.
                var cloneStatus = await GetOperationResult(Result.Result);
                // A non-null return can still describe a failed, unfinished or unexpected
                // operation; callers must inspect its status field.
                if (cloneStatus != null)
                    return cloneStatus;
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
            }

            return null;
        }
        #endregion

        /// <summary>
        /// Polls an operation URL up to five times, waiting 30 seconds between attempts, and
        /// returns as soon as the status is failed, succeeded or unrecognized; in the worst case
        /// there are four waits, about two minutes plus request time.
        /// </summary>
        public async Task<cMsGraphResultBase> GetOperationResult(string operationUrl)
        {
            Base.ResetError();

            // Keeps the most recent response so that an exception on the final attempt still
            // returns what was last received, possibly from an earlier attempt.
            cMsGraphResultBase lastResult = null;
            const int maxAttempts = 5;
            int attempt = 1;
            // Each branch inside the loop either returns or increments attempt itself and
            // continues; on attempt five every branch returns instead of waiting.
            while (attempt <= maxAttempts)
            {
                
                try
                {
                    var result = await Base.RequestAsync(operationUrl);

                    // Assigned before the response is inspected, so if reading its fields throws,
                    // lastResult is this same response.
                    lastResult = result;

                    // A missing response or missing body counts as a retryable attempt rather than
                    // an error.
                    if (result?.Result == null)
                    {
                        if (attempt == maxAttempts)
                        {
                            cLogManager.LogEntry($"Maximale Anzahl Versuche erreicht ({maxAttempts}). Keine gültige Antwort erhalten.", LogLevels.Error);
                            return lastResult;
                        }
                        // The delay runs only when attempts remain, so no wait is added after the
                        // last request.
                        await Task.Delay(TimeSpan.FromSeconds(30));
                        attempt++;
                        continue;
                    }

                    // status is read dynamically from the response body; a body without a status
                    // field lands in the null branch below.
                    string status = result.Result.status;
                    if (status == null)
                    {
                        if (attempt == maxAttempts)
                        {
                            cLogManager.LogEntry($"Maximale Anzahl Versuche erreicht ({maxAttempts}). Statusfeld war null.", LogLevels.Error);
                            return result;
                        }
                        await Task.Delay(TimeSpan.FromSeconds(30));
                        attempt++;
                        continue;
                    }

                    // notStarted and inProgress are compared case-insensitively and are the only
                    // states that lead to another poll.
                    if (status.Equals("notStarted", StringComparison.OrdinalIgnoreCase)
                          || status.Equals("inProgress", StringComparison.OrdinalIgnoreCase))
                    {
                        if (attempt == maxAttempts)
                        {
                            cLogManager.LogEntry($"Maximale Anzahl Versuche erreicht ({maxAttempts}). Operation noch nicht abgeschlossen.", LogLevels.Error);
                            return result;
                        }
                        await Task.Delay(TimeSpan.FromSeconds(30));
                        attempt++;
                        continue;
                    }

                    // A failed operation ends polling at once, with no retry, and the response is
                    // still returned rather than null.
                    if (status.Equals("failed", StringComparison.OrdinalIgnoreCase))
                    {
                        // The error object is logged through its ToString form, or "Unknown error"
                        // when absent.
                        var errorMessage = result.Result.error;
                        cLogManager.LogEntry($"Operation failed: {errorMessage?.ToString() ?? "Unknown error"}", LogLevels.Error);
                        return result;
                    }

                    if (status.Equals("succeeded", StringComparison.OrdinalIgnoreCase))
                    {
                        return result;
                    }

                    // Any other status string ends polling with a warning and returns the response
                    // as-is.
                    cLogManager.LogEntry($"Unexpected operation status: {status}", LogLevels.Warning);
                    return result;
                }
                catch (Exception ex)
                {
                    // After an exception on attempts one to four the loop waits and then advances
                    // attempt at the bottom of the loop, since this path has no continue of its
                    // own.
                    cLogManager.LogException(ex);
                    if (attempt == maxAttempts) return lastResult;
                    await Task.Delay(TimeSpan.FromSeconds(30));
                }
              
                attempt++;
            }
            cLogManager.LogEntry($"Operation nicht abgeschlossen nach {maxAttempts} Versuchen.", LogLevels.Error);
            return lastResult;
           
        }

        // Microsoft Directory: Read User by Identifier

        public const string constMsGraphUserInfo = "users/{email}";

        /// <summary>
        /// Identifier fills the users/{…} path segment directly; Graph accepts an object id or user
        /// principal name there.
        /// </summary>
        public async Task<cMsGraphResultUser> RequestUserInfoAsync(string Identifier)
        {
            Base.ResetError();
            try
            {
                string strRequest = constMsGraphUserInfo.Replace("{email}", Identifier);
                cMsGraphResultBase Result = await Base.RequestAsync(strRequest);
                if (Result != null)
                    return new cMsGraphResultUser(Result);
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
            }

            return null;
        }


        // Microsoft Teams: Group Members

        public const string constMsGraphGroupMembers = "groups/{id}/members";
        /// <summary>
        /// The $ref endpoints add or remove a reference to an existing directory object rather than
        /// creating or deleting the object.
        /// </summary>
        public const string constMsGraphGroupMembersAdd = "groups/{id}/members/$ref";
        /// <summary>
        /// Both {id} (group) and {memberId} (directory object) must be replaced before use.
        /// </summary>
        public const string constMsGraphGroupMembersDelete = "groups/{id}/members/{memberId}/$ref";
        public const string constMsGraphGroupOwnersAdd = "groups/{id}/owners/$ref";
        public const string constMsGraphGroupOwnersDelete = "groups/{id}/owners/{memberId}/$ref";
        /// <summary>
        /// transitiveMembers also returns members reached through nested groups, unlike
        /// constMsGraphGroupMembers.
        /// </summary>
        public const string constMsGraphGroupTransitiveMembers = "groups/{id}/transitiveMembers";
        public const string constMsGraphGroupOwners = "groups/{id}/owners";

        /// <summary>
        /// UserId, when given, narrows the result to that one member, so an empty collection means
        /// the user is not a direct member.
        /// </summary>
        public async Task<cMsGraphCollectionUsers> RequestGroupMembersAsync(string GroupID, string UserId = null)
        {
            return await privRequestGroupMembersAsync(constMsGraphGroupMembers, GroupID, UserId);
        }

        /// <summary>
        /// Same filtering as RequestGroupMembersAsync, but against transitive membership.
        /// </summary>
        public async Task<cMsGraphCollectionUsers> RequestGroupTransitiveMembers(string GroupID, string UserId = null)
        {
            return await privRequestGroupMembersAsync(constMsGraphGroupTransitiveMembers, GroupID, UserId);
        }

        /// <summary>
        /// Same filtering as RequestGroupMembersAsync, applied to the owners list.
        /// </summary>
        public async Task<cMsGraphCollectionUsers> RequestGroupOwnersAsync(string GroupID, string UserId = null)
        {
            return await privRequestGroupMembersAsync(constMsGraphGroupOwners, GroupID, UserId);
        }

        /// <summary>
        /// Shared worker for the three member queries; Url must contain an {id} placeholder for the
        /// group.
        /// </summary>
        private async Task<cMsGraphCollectionUsers> privRequestGroupMembersAsync(string Url, string GroupID, string UserId)
        {
            Base.ResetError();
            try
            {
                string strRequest = Url.Replace("{id}", GroupID);
                // Single quotes are doubled as OData string literals require, so O'Neil becomes id
                // eq 'O''Neil'.
                if (!string.IsNullOrEmpty(UserId))
                    strRequest = strRequest + "/?$filter=id eq '" + UserId.Replace("'", "''") + "'";

                cMsGraphResultList Result = await Base.RequestListAsync(strRequest);
                if (Result != null)
                {
                    cMsGraphCollectionUsers RetVal = new cMsGraphCollectionUsers(Result.Count);
                    foreach (cMsGraphResultBase Entry in Result)
                    {
                        // Entries without a UserPrincipalName are dropped, so the returned
                        // collection can be smaller than Result.Count.
                        cMsGraphResultUser User = new cMsGraphResultUser(Entry);
                        // check if there is at least an upn to filter out not well behaved graph responses
                        if (!string.IsNullOrEmpty(User.UserPrincipalName))
                            RetVal.Add(User);
                    }
                    return RetVal;
                }
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
            }

            return null;
        }


        // Microsoft OneDrive: Group Drive

        public const string constMsGraphGroupDrive = "groups/{id}/drive";

        /// <summary>
        /// Returns the default document library drive of the given group.
        /// </summary>
        public async Task<cMsGraphResultDrive> RequestGroupDrive(string GroupID)
        {
            Base.ResetError();
            try
            {
                string strRequest = constMsGraphGroupDrive.Replace("{id}", GroupID);
                cMsGraphResultBase Result = await Base.RequestAsync(strRequest);
                if (Result != null)
                    return new cMsGraphResultDrive(Result);
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
            }

            return null;
        }


        // Microsoft OneDrive: Read Drive by ID

        public const string constMsGraphDriveInfo = "drives/{id}";

        /// <summary>
        /// Looks a drive up directly by its ID, without a group context.
        /// </summary>
        public async Task<cMsGraphResultDrive> RequestDriveInfo(string DriveID)
        {
            Base.ResetError();
            try
            {
                string strRequest = constMsGraphDriveInfo.Replace("{id}", DriveID);
                cMsGraphResultBase Result = await Base.RequestAsync(strRequest);
                if (Result != null)
                {
                    return new cMsGraphResultDrive(Result);
                }
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
            }

            return null;
        }


        // Microsoft OneDrive: Read Drive Root

        public const string constMsGraphDriveRoot = "drives/{id}/root";

        /// <summary>
        /// Drive.ID both fills the URL and becomes the DriveID of the returned root item, and Drive
        /// is attached to it; a null Drive throws inside the try and yields null.
        /// </summary>
        public async Task<cMsGraphResultFileObject> RequestDriveRoot(cMsGraphResultDrive Drive)
        {
            Base.ResetError();
            try
            {
                string strRequest = constMsGraphDriveRoot.Replace("{id}", Drive.ID);
                cMsGraphResultBase Result = await Base.RequestAsync(strRequest);
                if (Result != null)
                    return new cMsGraphResultFileObject(Drive.ID, Result, Drive);
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
            }

            return null;
        }


        // Microsoft OneDrive: Get File Object Metadata

        public const string constMsGraphFileObjectInfo = "drives/{driveId}/items/{id}";

        /// <summary>
        /// Drive is optional and only passed through to the result object; the request itself needs
        /// just DriveID and ID.
        /// </summary>
        public async Task<cMsGraphResultFileObject> RequestFileObjectInfo(string DriveID, string ID, cMsGraphResultDrive Drive = null)
        {
            Base.ResetError();
            try
            {
                string strRequest = constMsGraphFileObjectInfo.Replace("{driveId}", DriveID).Replace("{id}", ID);
                cMsGraphResultBase Result = await Base.RequestAsync(strRequest);
                if (Result != null)
                {
                    return new cMsGraphResultFileObject(DriveID, Result, Drive);
                }
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
            }

            return null;
        }

        /// <summary>
        /// $select limits each child to id, name and file, so the objects built from these
        /// responses carry only those fields.
        /// </summary>
        public const string constMsGraphFileObjectChildren = "drives/{driveId}/items/{itemId}/children/?$select=id,name,file";
        /// <summary>
        /// {name} is substituted into a quoted OData literal, so the caller's value must be escaped
        /// before insertion.
        /// </summary>
        public const string constMsGraphFileObjectByName = "drives/{driveId}/items/{itemId}/children/?$select=id,name,file&$filter=name eq '{name}'";

        /// <summary>
        /// Returns the first child of Folder whose name matches exactly, or null when the folder
        /// has no drive, nothing matches or the call fails.
        /// </summary>
        public async Task<cMsGraphResultFileObject> RequestFileObjectByName(cMsGraphResultFileObject Folder, string Name)
        {
            Base.ResetError();
            // Checked before the try so an unusable folder returns null without a request being
            // sent.
            if ((Folder == null) || (Folder.DriveID == null))
                return null;
            try
            {
                // Quotes are doubled first and the result is then URL-encoded for the query
                // string; a null Name gives null, which leaves an empty literal in the filter.
                string strName = HttpUtility.UrlEncode(Name?.Replace("'", "''"));
                string strRequest = constMsGraphFileObjectByName.Replace("{driveId}", Folder.DriveID);
                strRequest = strRequest.Replace("{itemId}", Folder.ID);
                strRequest = strRequest.Replace("{name}", strName);

                // Uses RequestAsync rather than RequestListAsync and reads the raw value array, so
                // only the first page of matches is examined.
                cMsGraphResultBase Result = await Base.RequestAsync(strRequest);
                if (Result != null)
                {
                    // A reply without a value array throws here and ends in the catch, returning
                    // null.
                    if (Result.Result.value.Count >= 1)
                    {
                        // Each entry of the value array is wrapped in its own cMsGraphResultBase
                        // so it can be turned into a file object like a single-item reply.
                        dynamic item = Result.Result.value[0];
                        cMsGraphResultBase GraphResult = new cMsGraphResultBase(item);

                        return new cMsGraphResultFileObject(Folder.DriveID, GraphResult, Folder.Drive);
                    }
                }
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
            }

            return null;
        }

        /// <summary>
        /// Folders selects which kind to keep: true returns only subfolders, false only non-folder
        /// items.
        /// </summary>
        public async Task<cMsGraphCollectionFileObjects> RequestFileObjectSubitems(string DriveID, string ID, bool Folders, cMsGraphResultDrive Drive = null)
        {
            Base.ResetError();
            try
            {
                string strRequest = constMsGraphFileObjectChildren.Replace("{driveId}", DriveID).Replace("{itemId}", ID);
                cMsGraphResultList Result = await Base.RequestListAsync(strRequest);
                if (Result != null)
                {
                    cMsGraphCollectionFileObjects RetVal = new cMsGraphCollectionFileObjects();
                    foreach (cMsGraphResultBase Entry in Result)
                    {
                        cMsGraphResultFileObject item = new cMsGraphResultFileObject(DriveID, Entry, Drive);
                        // Items not matching the requested kind are skipped, so the result can be
                        // empty even when the folder has children.
                        if (item.IsFolder == Folders)
                        {
                            RetVal.Add(item);
                        }
                    }
                    return RetVal;
                }
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
            }

            return null;
        }


        // Microsoft Teams: Team Channels

        public const string constMsGraphTeamChannelList = "teams/{id}/channels";
        /// <summary>
        /// The filter restricts the list to channels whose membershipType is private.
        /// </summary>
        public const string constMsGraphTeamPrivateChannelList = "teams/{id}/channels?$filter=membershipType eq 'private'";

        /// <summary>
        /// Team must be non-null; its ID fills the URL and each channel is linked back to it.
        /// </summary>
        public async Task<cMsGraphCollectionChannels> RequestTeamChannels(cMsGraphResultGroup Team, bool OnlyPrivate = false)
        {
            Base.ResetError();
            try
            {
                string strUrl = constMsGraphTeamChannelList;
                if (OnlyPrivate)
                    strUrl = constMsGraphTeamPrivateChannelList;
                string strRequest = strUrl.Replace("{id}", Team.ID);
                cMsGraphResultList Result = await Base.RequestListAsync(strRequest, false, false, true, false);
                if (Result != null)
                {
                    cMsGraphCollectionChannels RetVal = new cMsGraphCollectionChannels(Result.Count);
                    foreach (cMsGraphResultBase Entry in Result)
                    {
                        cMsGraphResultChannel item = new cMsGraphResultChannel(Team.ID, Entry, Team);
                        RetVal.Add(item);
                    }
                    return RetVal;
                }
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
            }

            return null;
        }


        // Microsoft Teams: Read Channel Info

        public const string constMsGraphTeamChannelInfo = "teams/{groupId}/channels/{id}";

        /// <summary>
        /// Team is optional and only attached to the result; TeamsID and ChannelID alone build the
        /// request.
        /// </summary>
        public async Task<cMsGraphResultChannel> RequestChannelInfo(string TeamsID, string ChannelID, cMsGraphResultGroup Team = null)
        {
            Base.ResetError();
            try
            {
                string strRequest = constMsGraphTeamChannelInfo.Replace("{groupId}", TeamsID).Replace("{id}", ChannelID);
                cMsGraphResultBase Result = await Base.RequestAsync(strRequest);
                if (Result != null)
                {
                    return new cMsGraphResultChannel(TeamsID, Result, Team);
                }
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
            }

            return null;
        }


        // Microsoft Teams: Read Channel Root

        public const string constMsGraphTeamChannelRoot = "teams/{groupId}/channels/{id}/filesFolder";

        /// <summary>
        /// Channel.TeamID and Channel.ID fill the two placeholders; the returned root keeps the
        /// channel it came from.
        /// </summary>
        public async Task<cMsGraphResultChannelRoot> RequestChannelRoot(cMsGraphResultChannel Channel)
        {
            Base.ResetError();
            try
            {
                string strRequest = constMsGraphTeamChannelRoot.Replace("{groupId}", Channel.TeamID).Replace("{id}", Channel.ID);
                // Unlike the other GET calls here, this one passes an explicit method, a null body
                // and a final true flag to RequestAsync.
                cMsGraphResultBase Result = await Base.RequestAsync(strRequest, false, HTTP.eHttpMethod.get, null, true);
                if (Result != null)
                {
                    return new cMsGraphResultChannelRoot(Channel, Result);
                }
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
            }

            return null;
        }


        // Microsoft Teams: Change Permissions

        public async Task<bool> AddGroupMembership(cMsGraphResultGroup group, bool owner, cMsGraphResultUser user)
        {
            // owner chooses between the owners and members $ref endpoints; the body references the
            // user through its ODataId.
            Base.ResetError();
            try
            {
                string strRequest;
                if (owner)
                    strRequest = constMsGraphGroupOwnersAdd;
                else
                    strRequest = constMsGraphGroupMembersAdd;
                strRequest = strRequest.Replace("{id}", group.ID);
                AddGroupMemberRequest Request = new AddGroupMemberRequest() { oDataId = user.ODataId };

                cMsGraphResultBase Result = await Base.RequestAsync(strRequest, false, HTTP.eHttpMethod.post, Request);
                // Success is judged only by Base returning a non-null result; the reply content is
                // not examined.
                return Result != null;
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
            }

            return false;
        }

        /// <summary>
        /// Removes the user from the owners or members list of the group using the user's ID as
        /// {memberId}; no request body is sent.
        /// </summary>
        public async Task<bool> DeleteGroupMembership(cMsGraphResultGroup group, bool owner, cMsGraphResultUser user)
        {
            Base.ResetError();
            try
            {
                string strRequest;
                if (owner)
                    strRequest = constMsGraphGroupOwnersDelete;
                else
                    strRequest = constMsGraphGroupMembersDelete;
                strRequest = strRequest.Replace("{id}", group.ID).Replace("{memberId}", user.ID);

                cMsGraphResultBase Result = await Base.RequestAsync(strRequest, false, HTTP.eHttpMethod.delete);
                return Result != null;
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
            }

            return false;
        }

        private class AddGroupMemberRequest
        {
            [JsonProperty("@odata.id")]
            public string oDataId { get; set; }
        }

        
        // Microsoft OneDrive: Change Driveitem Permissions

        public const string constMsGraphFileObjectPermissions = "/drives/{driveId}/items/{id}/permissions";

        /// <summary>
        /// Returns all permissions on the item, or null when the item has no DriveID or the call
        /// fails.
        /// </summary>
        public async Task<cMsGraphCollectionPermissions> RequestFileObjectPermissions(cMsGraphResultFileObject Item)
        {
            Base.ResetError();
            try
            {
                if (Item.DriveID == null)
                    return null;
                string strRequest = constMsGraphFileObjectPermissions.Replace("{driveId}", Item.DriveID).Replace("{id}", Item.ID);
                cMsGraphResultList Result = await Base.RequestListAsync(strRequest);
                if (Result != null)
                {
                    cMsGraphCollectionPermissions RetVal = new cMsGraphCollectionPermissions();
                    foreach (cMsGraphResultBase Entry in Result)
                    {
                        // CreateInstance may return null for an entry, and such entries are left
                        // out of the collection.
                        cMsGraphResultPermission item = cMsGraphResultPermission.CreateInstance(Item, Entry);
                        if (item != null)
                            RetVal.Add(item);
                    }
                    return RetVal;
                }
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
            }

            return null;
        }

        /// <summary>
        /// Grants Roles on Item to a single recipient through the invite endpoint and returns the
        /// permissions Graph reports as created.
        /// </summary>
        public async Task<List<cMsGraphResultPermission>> AddFileObjectPermission(cMsGraphResultFileObject Item, IEnumerable<cMsGraphResultPermission.ePermissionRole> Roles,
            cMsGraphResultPermission.eDriveReceipientType RecipientType, string RecipientID, 
            bool RequireSignIn = true, bool SendInvitation = false, string Message = null)
        {
            JToken Value;

            Base.ResetError();

            try
            {
                // Both IDs are required to build the URL; a null Item also ends here because of
                // the null-conditional access.
                if (Item?.ID == null)
                    return null;
                if (Item?.DriveID == null)
                    return null;

                cMsGraphSharepoint.DriveRecipient Recipient = cMsGraphSharepoint.DriveRecipient.Create(RecipientType, RecipientID);
                List<cMsGraphSharepoint.DriveRecipient> Recipients = new List<cMsGraphSharepoint.DriveRecipient>() { Recipient };

                // Role names are the enum member names as produced by ToString.
                List<string> RoleNames = new List<string>();
                foreach (cMsGraphResultPermission.ePermissionRole Role in Roles)
                    RoleNames.Add(Role.ToString());

                // When no invitation is sent, sign-in is always required, whatever the caller
                // passed for RequireSignIn.
                if (!SendInvitation)
                    RequireSignIn = true;

                cMsGraphSharepoint.AddPermissionRequest Request = new cMsGraphSharepoint.AddPermissionRequest()
                {
                    requireSignIn = RequireSignIn, sendInvitation = SendInvitation, message = Message, recipients = Recipients, roles = RoleNames
                };

                // Uses the invite template declared further down in the class.
                string strRequest = constMsGraphTeamFileObjectPermissionInvite.Replace("{driveId}", Item.DriveID).Replace("{id}", Item.ID);
                cMsGraphResultBase Result = await Base.RequestAsync(strRequest, false, HTTP.eHttpMethod.post, Request);
                if (Result == null)
                    return null;
                // The reply must contain a value array with at least one entry; otherwise the
                // method returns null even though the request itself completed.
                if (!Result.Result.TryGetValue("value", out Value))
                    return null;
                if (Result.Result.value.Count <= 0)
                    return null;

                List<cMsGraphResultPermission> RetVal = new List<cMsGraphResultPermission>();
                // Each returned entry is wrapped and converted against Item, so every permission
                // keeps a link to its drive item.
                foreach (var Entry in Result.Result.value)
                {
                    cMsGraphResultBase GraphResult = new cMsGraphResultBase(Entry);
                    cMsGraphResultPermission Perm = cMsGraphResultPermission.CreateInstance(Item, GraphResult);
                    RetVal.Add(Perm);
                }
                return RetVal;
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
            }

            return null;
        }


        /// <summary>
        /// Property names are lowercase so they serialize as the JSON field names the invite body
        /// uses, without attributes.
        /// </summary>
        private class AddPermissionRequest
        {
            public bool requireSignIn { get; set; }
            public bool sendInvitation { get; set; }
            public string message { get; set; }
            public IEnumerable<string> roles { get; set; }
            public IEnumerable<DriveRecipient> recipients { get; set; }
        }


        /// <summary>
        /// Exactly one of the three fields is set by Create, according to the recipient type.
        /// </summary>
        private class DriveRecipient
        {
            // Option 1: email address
            public string email { get; set; }

            // Option 2: alias
            public string alias { get; set; }

            // Option 3: object id
            public string objectId { get; set; }

            /// <summary>
            /// Each recipient type goes into its own field; any other type falls back to email.
            /// </summary>
            public static DriveRecipient Create(cMsGraphResultPermission.eDriveReceipientType RecipientType, string RecipientID)
            {
                DriveRecipient RetVal  = new DriveRecipient();

                // objectId and alias get their own fields; email and any other enum value put
                // RecipientID into email.
                switch (RecipientType)
                {
                    case cMsGraphResultPermission.eDriveReceipientType.objectId:
                        RetVal.objectId = RecipientID;
                        break;
                    case cMsGraphResultPermission.eDriveReceipientType.alias:
                        RetVal.alias = RecipientID;
                        break;
                    case cMsGraphResultPermission.eDriveReceipientType.email:
                    default:
                        RetVal.email = RecipientID;
                        break;
                }

                return RetVal;
            }
        }


        public const string constMsGraphTeamFileObjectPermissionInvite = "drives/{driveId}/items/{id}/invite";

        /// <summary>
        /// Deletes one permission and returns true when Base returns a non-null result; the
        /// permission must carry its own ID and an item with both ID and DriveID.
        /// </summary>
        public async Task<bool> DeleteFileObjectPermission(cMsGraphResultPermission Permission)
        {
            Base.ResetError();
            try
            {
                // Each guard returns false without sending a request, so a false result can also
                // mean incomplete input.
                if (Permission?.ID == null)
                    return false;
                if (Permission?.Item?.ID == null)
                    return false;
                if (Permission?.Item?.DriveID == null)
                    return false;
                // All three placeholders must be replaced before sending; none of them appears
                // inside another, so the order of replacement does not change the URL.
                string strRequest = constMsGraphTeamFileObjectPermissionDelete.Replace("{driveId}", Permission.Item.DriveID);
                strRequest = strRequest.Replace("{itemId}", Permission.Item.ID);
                strRequest = strRequest.Replace("{id}", Permission.ID);
                cMsGraphResultBase Result = await Base.RequestAsync(strRequest, false, HTTP.eHttpMethod.delete);
                if (Result != null)
                {
                    return true;
                }
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
            }

            return false;
        }

        /// <summary>
        /// {id} here is the permission ID, while {itemId} is the drive item.
        /// </summary>
        public const string constMsGraphTeamFileObjectPermissionDelete = "drives/{driveId}/items/{itemId}/permissions/{id}";

        /// <summary>
        /// Removes one recipient's grant from a sharing permission and returns the updated
        /// permission, or null on incomplete input or failure.
        /// </summary>
        public async Task<cMsGraphResultPermission> RevokeFileObjectPermissionGrant(cMsGraphResultPermission Permission,
          cMsGraphResultPermission.eDriveReceipientType RecipientType, string RecipientID)
        {
            Base.ResetError();
            try
            {
                if (Permission?.ID == null)
                    return null;
                if (Permission?.Item?.ID == null)
                    return null;
                if (Permission?.Item?.DriveID == null)
                    return null;

                string strRequest = constMsGraphTeamFileObjectPermissionRevokeGrant.Replace("{driveId}", Permission.Item.DriveID);
                strRequest = strRequest.Replace("{itemId}", Permission.Item.ID);
                strRequest = strRequest.Replace("{id}", Permission.ID);

                // The single recipient is built with the same type rules as in
                // AddFileObjectPermission.
                cMsGraphSharepoint.DriveRecipient Recipient = cMsGraphSharepoint.DriveRecipient.Create(RecipientType, RecipientID);
                List<cMsGraphSharepoint.DriveRecipient> Grantees = new List<cMsGraphSharepoint.DriveRecipient>() { Recipient };

                cMsGraphSharepoint.RevokeGrantRequest RequestData = new cMsGraphSharepoint.RevokeGrantRequest()
                {
                    grantees = Grantees
                };

                // Unlike the other POST calls here, true is passed as the second argument to
                // RequestAsync.
                cMsGraphResultBase Result = await Base.RequestAsync(strRequest, true, HTTP.eHttpMethod.post, RequestData);
                if (Result != null)
                {
                    // Built with the constructor directly, so the reply is never dropped as
                    // CreateInstance might do, and it stays tied to the original Permission.Item.
                    return new cMsGraphResultPermission(Permission.Item, Result);
                }
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
            }

            return null;
        }
        
        public const string constMsGraphTeamFileObjectPermissionRevokeGrant = "drives/{driveId}/items/{itemId}/permissions/{id}/revokeGrants";


        /// <summary>
        /// Serialized as {"grantees": [...]}, the body the revokeGrants action takes.
        /// </summary>
        private class RevokeGrantRequest
        {
            public IEnumerable<DriveRecipient> grantees { get; set; }
        }
    }
}
