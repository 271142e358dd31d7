/*
 * Wraps one Microsoft Graph permission JSON object that belongs to a file object, reading its
 * roles, its inheritance flag and the identities it is granted to from the dynamic JSON held in
 * the base result's Result. CreateInstance chooses the concrete class: JSON whose grantedTo has a
 * user becomes PermissionDirect, JSON with a link becomes PermissionLink, and anything else stays
 * a plain cMsGraphResultPermission. The base constructor runs first and sets Item, Roles and
 * isInherited, and the subclass constructors then replace Identities. Delete and RevokeGrant pass
 * the instance to a cMsGraphSharepoint object. Parsing and call errors are logged, and the
 * affected properties keep their defaults or the call returns false.
 */
using System;
using System.Collections.Generic;
using LORDALIX.Logging;
using Newtonsoft.Json.Linq;

namespace LORDALIX.MsGraph
{
    public class cMsGraphResultPermission: cMsGraphResultBase
    {
        // ////////////////////////////////////////////////////////////////////////////
        public enum ePermissionRole
        {
            owner,
            read,
            write
        }

        /// <summary>
        /// Matches the role name without regard to case and maps every name other than owner or
        /// write to read, so "Owner" gives owner while "reader" or any unknown role gives read; a
        /// null name throws on ToLowerInvariant.
        /// </summary>
        static public ePermissionRole getRole(string RoleName)
        {
            switch (RoleName.ToLowerInvariant())
            {
                case "owner":
                    return ePermissionRole.owner;
                case "write":
                    return ePermissionRole.write;
                default:
                    return ePermissionRole.read;

            }

        }
        // ////////////////////////////////////////////////////////////////////////////
        public cMsGraphResultFileObject Item { get; private set; } = null;

        /// <summary>
        /// Holds one grantee read from a Graph identity set, which can carry user, device,
        /// application or group entries.
        /// </summary>
        public class cMsGraphPermissionIdentity
        {
            public enum eIdentityType
            {
                unknown,
                user,
                device,
                application,
                group
            }
            /// <summary>
            /// Stays unknown when none of the four keys is present, and ID, EMail and DisplayName
            /// then stay null.
            /// </summary>
            public eIdentityType IdentityType { get; private set; } = eIdentityType.unknown;

            public string ID { get; private set; } = null;
            public string EMail { get; private set; } = null;
            public string DisplayName { get; private set; } = null;

            /// <summary>
            /// Only one identity kind is taken, checked in the order user, device, application, group.
            /// If an exception is thrown, it is logged and the remaining properties stay null.
            /// </summary>
            public cMsGraphPermissionIdentity( dynamic Result )
            {
                // Stays null when no identity kind is found, which skips the field collection
                // below.
                dynamic Identity = null;
                try
                {
                    // Result must be a JSON object for TryGetValue to bind at run time; any other
                    // token throws, and the catch logs it.
                    if (Result.TryGetValue("user", out JToken user))
                    {
                        Identity = Result.user;
                        IdentityType = eIdentityType.user;
                    }
                    else
                    {
                        if (Result.TryGetValue("device", out JToken device))
                        {
                            Identity = Result.device;
                            IdentityType = eIdentityType.device;
                        }
                        else
                        {
                            if (Result.TryGetValue("application", out JToken application))
                            {
                                Identity = Result.application;
                                IdentityType = eIdentityType.application;
                            }
                            else if (Result.TryGetValue("group", out JToken group))
                            {
                                Identity = Result.group;
                                IdentityType = eIdentityType.group;
                            }
                        }
                    }


                    /////////////////////////////////////////////
                    // collected result data
                    if (Identity != null)
                    {
                        // Each field is read only when its key exists, so an identity without an
                        // email keeps EMail null.
                        if (Identity.TryGetValue("displayName", out JToken dn))
                            DisplayName = Identity.displayName;

                        if (Identity.TryGetValue("id", out JToken id))
                            ID = Identity.id;

                        if (Identity.TryGetValue("email", out JToken em))
                            EMail = Identity.email;
                    }
                }
                catch (Exception E) { cLogManager.LogException(E); }
            }
        }

        /// <summary>
        /// Starts empty, and only the PermissionLink and PermissionDirect constructors fill it.
        /// </summary>
        public List<cMsGraphPermissionIdentity> Identities { get; private set; } = new List<cMsGraphPermissionIdentity>();
        public List<ePermissionRole> Roles { get; private set; } = new List<ePermissionRole>();
        public bool isInherited { get; private set; } = false;
        /// <summary>
        /// Item is assigned before any JSON is read, so it is still set when role or inheritance
        /// parsing throws and is logged.
        /// </summary>
        public cMsGraphResultPermission( cMsGraphResultFileObject Item, cMsGraphResultBase Result) : base( Result )
        {
            JToken Value = null;

            try
            {
                this.Item = Item;

                // Only the presence of the key is checked through Value; the list is then rebuilt
                // from the roles array, so ["write","owner"] gives [write, owner].
                if ( Result.Result.TryGetValue("roles", out Value))
                {
                    Roles = new List<ePermissionRole>(Result.Result.roles.Count);
                    foreach (var RoleName in Result.Result.roles)
                        Roles.Add(getRole(RoleName.ToString()));
                }

                // Only the presence of inheritedFrom is used; its content is not read.
                if (Result.Result.TryGetValue("inheritedFrom", out Value))
                {
                    isInherited = true;

                }

            }
            catch( Exception E)
            {
                cLogManager.LogException(E);
            }
        }

        // ////////////////////////////////////////////////////////////////////////////
        static public cMsGraphResultPermission CreateInstance( cMsGraphResultFileObject Item, cMsGraphResultBase Result)
        {
            // The direct check runs first, so JSON that has both grantedTo.user and link becomes
            // PermissionDirect.
            if (cMsGraphResultPermission.PermissionDirect.Check(Result.Result))
                return new PermissionDirect(Item, Result);

            if (cMsGraphResultPermission.PermissionLink.Check(Result.Result))
                return new PermissionLink(Item, Result);

            // general instance, e.g. inherited
            return new cMsGraphResultPermission(Item, Result);
        }

        // ////////////////////////////////////////////////////////////////////////////
        public class PermissionLink : cMsGraphResultPermission
        {
            // ////////////////////////////////////////////////////////////////////////////
            public string Scope { get; private set; } = null;
            public string Type { get; private set; } = null;
            public string PreventsDownload { get; private set; } = null;
            public string WebUrl { get; private set; } = null;

            /// <summary>
            /// Runs after the base constructor, so Roles and isInherited are already set when the
            /// link data is read.
            /// </summary>
            public PermissionLink(cMsGraphResultFileObject Item, cMsGraphResultBase Result) : base(Item, Result)
            {
                JToken Value = null;
                dynamic Link = null;
                try
                {
                    // Each link field is copied only when its key exists; missing keys leave the
                    // property null.
                    if (Result.Result.TryGetValue("link", out Value))
                    {
                        Link = Result.Result.link;
                        if (Link.TryGetValue("type", out JToken t))
                        {
                            Type = Link.type;
                        }
                        if (Link.TryGetValue("scope", out JToken s))
                        {
                            Scope = Link.scope;
                        }
                        if (Link.TryGetValue("preventsDownload", out JToken pd))
                        {
                            PreventsDownload = Link.preventsDownload;
                        }

                        if (Link.TryGetValue("webUrl", out JToken u))
                        {
                            WebUrl = Link.webUrl;
                        }
                    }

                    if (Result.Result.TryGetValue("grantedToIdentities", out JToken mt))
                    {
                        // Clears any earlier entries before filling from the grantedToIdentities
                        // array, and each grantee has its own try block so one bad entry does not
                        // stop the rest.
                        Identities.Clear();
                        foreach (dynamic Grantee in Result.Result.grantedToIdentities)
                        {
                            try
                            {
                                cMsGraphPermissionIdentity Identity = new cMsGraphPermissionIdentity(Grantee);
                                if (Identity != null)
                                    Identities.Add(Identity);
                            }
                            catch (Exception E) { cLogManager.LogException(E); }
                        }
                    }
                }
                catch (Exception E) { cLogManager.LogException(E); }

            }

            /// <summary>
            /// Returns true only when the JSON has a link key; a lookup error is logged and gives
            /// false.
            /// </summary>
            static public bool Check(dynamic Result)
            {
                JToken Value = null;
                try
                {
                    if (Result.TryGetValue("link", out Value))
                        return true;
                }
                catch (Exception E) { cLogManager.LogException(E); }

                return false;
            }

        }

        // ////////////////////////////////////////////////////////////////////////////
        public class PermissionDirect: cMsGraphResultPermission
        {
            // ////////////////////////////////////////////////////////////////////////////
            public PermissionDirect(cMsGraphResultFileObject Item, cMsGraphResultBase Result) : base(Item, Result)
            {
                JToken Value = null;

                try
                {
                    // A grantedTo object replaces the identity list with exactly one identity.
                    if (Result.Result.TryGetValue("grantedTo", out Value))
                    {
                        cMsGraphPermissionIdentity Identity = new cMsGraphPermissionIdentity(Result.Result.grantedTo);
                        Identities.Clear();
                        Identities.Add(Identity);
                    }
                }
                catch (Exception E)
                {
                    cLogManager.LogException(E);
                }

            }

            /// <summary>
            /// Needs grantedTo to hold a user key, so a grantedTo carrying only an application
            /// fails here and falls through to the link check or the plain class.
            /// </summary>
            static public bool Check(dynamic Result)
            {
                JToken Value = null;
                try
                {
                    if (Result.TryGetValue("grantedTo", out Value))
                    {

                        if (Result.grantedTo.TryGetValue("user", out JToken user))
                            return true;

                    }
                }
                catch (Exception E) { cLogManager.LogException(E); }

                return false;
            }
        }

        // ////////////////////////////////////////////////////////////////////////////
        public enum eDriveReceipientType
        {
            email,
            alias,
            objectId
        }

        // ////////////////////////////////////////////////////////////////////////////
        public async System.Threading.Tasks.Task<bool> Delete(cMsGraphSharepoint SP )
        {
            try
            {
                return await SP.DeleteFileObjectPermission( this );
            }
            catch( Exception E)
            {
                cLogManager.LogException(E);
            }

            return false;
        }

        /// <summary>
        /// Direct permissions are deleted whole and RecipientType and RecipientID are ignored; link
        /// permissions succeed when RevokeFileObjectPermissionGrant returns a non-null result;
        /// plain instances, such as inherited ones, return false without any call.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> RevokeGrant(cMsGraphSharepoint SP, eDriveReceipientType RecipientType, string RecipientID)
        {
            try
            {
                if (this is PermissionDirect)
                {
                    return await SP.DeleteFileObjectPermission(this);

                }
                else
                {
                    if (this is PermissionLink)
                    {
                        // A null result means the grant was not revoked, and execution falls
                        // through to return false.
                        cMsGraphResultPermission RetVal = await SP.RevokeFileObjectPermissionGrant(this, RecipientType, RecipientID);
                        if (RetVal != null)
                            return true;
                    }
                }

            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
            }

            return false;
        }
    }
}
