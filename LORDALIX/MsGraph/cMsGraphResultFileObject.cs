/*
 * Wraps drive item JSON results and the follow-up requests made for them. cMsGraphResultFileObject
 * reads folder status and web URL from the item's JSON, then loads child folders, child files or
 * permissions on demand through a cMsGraphSharepoint instance. Results are stored back on the
 * object. Removing a permission first re-reads the item's permissions and then revokes each grant
 * whose identity matches the recipient. cMsGraphResultChannelRoot takes a drive ID from the item's
 * parent reference so that ResolveDrive can later fetch that drive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LORDALIX.MsGraph
{
    // ############################################
    public class cMsGraphCollectionPermissions : List<cMsGraphResultPermission>
    {
        public cMsGraphCollectionPermissions() : base()
        {
        }

        public cMsGraphCollectionPermissions(int Capacity) : base(Capacity)
        {
        }
    }

    // ############################################
    public class cMsGraphResultFileObject : cMsGraphResultBase
    {
        /// <summary>
        /// DriveID and Drive are passed unchanged to every sub-item request, so resolved children
        /// are looked up on the same drive as their parent.
        /// </summary>
        public readonly string DriveID = null;
        public readonly cMsGraphResultDrive Drive = null;
        public bool IsFolder { get; private set; } = false;
        public string WebUrl { get; private set; } = null;
        public cMsGraphCollectionFileObjects Folders { get; private set; } = null;
        public cMsGraphCollectionFileObjects Files { get; private set; } = null;
        public cMsGraphCollectionPermissions Permissions { get; private set; } = null;

        // ----------------------------------------------------------------------------
        public cMsGraphResultFileObject(string DriveID, cMsGraphResultBase Result, cMsGraphResultDrive Drive = null) : base(Result)
        {
            this.DriveID = DriveID;
            this.Drive = Drive;

            JToken FileVal;

            try
            {
                // An item counts as a folder only when its JSON has no "file" property. If reading
                // the JSON throws, the empty catch leaves IsFolder false and WebUrl null without
                // any error.
                IsFolder = !Result.Result.TryGetValue("file", out FileVal);
                WebUrl = GetStringFromDynamic(Result.Result, "webUrl");
            }
            catch { }
        }

        // ----------------------------------------------------------------------------
        public async Task<bool> ResolveFolders(cMsGraphSharepoint SP)
        {
            bool RetVal = false;

            // Each call replaces Folders. A null result from the request is stored as well and
            // makes the method return false. ID comes from the base result.
            Folders = await SP.RequestFileObjectSubitems(DriveID, ID, Folders: true, Drive: Drive);
            RetVal = Folders != null;

            return RetVal;
        }

        // ----------------------------------------------------------------------------
        public async Task<bool> ResolveFiles(cMsGraphSharepoint SP)
        {
            bool RetVal = false;

            Files = await SP.RequestFileObjectSubitems(DriveID, ID, Folders: false, Drive: Drive);
            RetVal = Files != null;

            return RetVal;
        }

        // ----------------------------------------------------------------------------
        public async Task<bool> ResolvePermissions(cMsGraphSharepoint SP)
        {
            bool RetVal = false;

            // Permissions is overwritten even when the request returns null, so a failed call
            // discards any list resolved earlier.
            Permissions = await SP.RequestFileObjectPermissions(this);
            RetVal = Permissions != null;

            return RetVal;
        }

        // ----------------------------------------------------------------------------
        public async Task<List<cMsGraphResultPermission>> AddPermission(cMsGraphSharepoint SP,
            IEnumerable<cMsGraphResultPermission.ePermissionRole /*read | write*/> Roles,
            cMsGraphResultPermission.eDriveReceipientType RecipientType, /* objectId | email */
            string RecipientID, /* {objectId} or {email-address} */
            bool RequireSignIn = true,
            bool SendInvitation = false,
            string Message = null)
        {
            List<cMsGraphResultPermission> RetVal = null;

            try
            {
                // Any exception is logged and turned into a null return, so callers only see
                // failure as null.
                RetVal = await SP.AddFileObjectPermission(this, Roles, RecipientType, RecipientID, RequireSignIn, SendInvitation, Message);
            }
            catch (Exception E)
            {
                Logging.cLogManager.LogException(E);
                RetVal = null;
            }

            return RetVal;
        }

        // ----------------------------------------------------------------------------
        public async Task<bool> RemovePermission(cMsGraphSharepoint SP, cMsGraphResultPermission.ePermissionRole Role, string RecipientID)
        {
            bool RetVal = false;

            try
            {
                // Permissions are fetched fresh before revoking, so matching is done against the
                // item's current grants rather than an earlier resolved list.
                RetVal = await ResolvePermissions(SP);
                if (!RetVal || Permissions == null)
                    return false; // permissions could not be read, so nothing was revoked

                bool Found = false;
                foreach (cMsGraphResultPermission Entry in Permissions)
                {
                    // Entries that have no identities or no role list are skipped. An entry must
                    // also hold the requested role for any of its identities to be checked.
                    if (Entry.Identities == null || Entry.Roles == null)
                        continue;

                    if (!Entry.Roles.Contains(Role))
                        continue;

                    foreach (cMsGraphResultPermission.cMsGraphPermissionIdentity Identity in Entry.Identities)
                    {
                        bool Revoked = false;
                        if (Identity.ID == RecipientID)
                            Revoked = await Entry.RevokeGrant(SP, cMsGraphResultPermission.eDriveReceipientType.objectId, RecipientID);
                        else if (Identity.EMail?.ToUpperInvariant() == RecipientID.ToUpperInvariant())
                            Revoked = await Entry.RevokeGrant(SP, cMsGraphResultPermission.eDriveReceipientType.email, RecipientID);

                        // The loop does not stop at the first hit, so every matching grant is
                        // attempted. One successful revoke is enough for the method to return
                        // true, even if other revokes failed.
                        Found |= Revoked;
                    }
                }
                RetVal = Found; // Found somewhere
            }
            catch (Exception E)
            {
                Logging.cLogManager.LogException(E);
                RetVal = false;
            }

            return RetVal;
        }
    }

    // ############################################
    public class cMsGraphCollectionFileObjects : Dictionary<string, cMsGraphResultFileObject>
    {
        public cMsGraphCollectionFileObjects() : base()
        {
        }

        public cMsGraphCollectionFileObjects(int Capacity) : base(Capacity)
        {
        }

        // ----------------------------------------------------------------------------
        public void Add(cMsGraphResultFileObject FileObject)
        {
            // Duplicate IDs are ignored: the object added first is kept. The inherited
            // Dictionary.Add would throw on the same duplicate.
            if (!ContainsKey(FileObject.ID))
                base.Add(FileObject.ID, FileObject);
        }
    }

    // ############################################
    public class cMsGraphResultChannelRoot : cMsGraphResultBase
    {
        public cMsGraphResultChannel Channel { get; private set; } = null;
        public cMsGraphResultDrive Drive { get; private set; } = null;
        public string DriveID { get; private set; } = null;

        // ----------------------------------------------------------------------------
        public cMsGraphResultChannelRoot(cMsGraphResultChannel Channel, cMsGraphResultBase Result) : base(Result)
        {
            this.Channel = Channel;

            JToken ParentReferenceVal;
            try
            {
                // DriveID is set only when both parentReference and its driveId field are present.
                // Otherwise it stays null, and any parsing exception is swallowed with the same
                // result.
                if (Result.Result.TryGetValue("parentReference", out ParentReferenceVal))
                {
                    dynamic ParentReference = Result.Result.parentReference;
                    JToken DriveIdVal;

                    if (ParentReference.TryGetValue("driveId", out DriveIdVal))
                    {
                        DriveID = ParentReference.driveId;
                    }
                }
            }
            catch { }
        }

        // ----------------------------------------------------------------------------
        public async Task<bool> ResolveDrive(cMsGraphSharepoint SP)
        {
            // Without a drive ID, no request is made and the method returns false.
            if (string.IsNullOrEmpty(DriveID))
                return false;

            Drive = await SP.RequestDriveInfo(DriveID);
            return Drive != null;
        }
    }

}
