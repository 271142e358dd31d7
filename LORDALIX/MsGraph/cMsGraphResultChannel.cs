/*
 * Wraps a Graph channel result, copying its description, favourite flag, membership type and mail,
 * and can locate the channel's root folder. ResolveRootFolder first fetches the owning team if
 * none was passed in. It then makes sure the team's drive and that drive's root are resolved, and
 * asks for the channel root. If that root sits on a different drive than the team's, that drive is
 * resolved on its own before the folder object is requested. The channel collection is a sorted
 * list keyed by display name that ignores repeated names.
 */
using LORDALIX.Logging;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace LORDALIX.MsGraph
{
    public class cMsGraphResultChannel : cMsGraphResultBase
    {
        public string Description { get; private set; } = null;
        public string IsFavoriteByDefault { get; private set; } = null;
        public string MembershipType { get; private set; } = null;
        public string MailAddress { get; private set; } = null;

        public string TeamID { get; private set; } = null;
        public cMsGraphResultGroup Team { get; private set; } = null;

        public cMsGraphResultFileObject RootFolder { get; private set; } = null;

        public bool RootFolderResolved { get; private set; } = false;


        public cMsGraphResultChannel(string TeamID, cMsGraphResultBase Result, cMsGraphResultGroup Team = null) : base(Result)
        {
            this.TeamID = TeamID;
            this.Team = Team;
            // Each field is read in its own try, so a failing read leaves only that property null
            // while the other fields are still copied.
            try { Description = Result.Result.description; } catch {; }
            try { IsFavoriteByDefault = Result.Result.isFavoriteByDefault; } catch {; }
            try { MembershipType = Result.Result.membershipType; } catch {; }
            try { MailAddress = Result.Result.mail; } catch {; }
        }


        // DRIVE AND FOLDERS

        public async Task<bool> ResolveRootFolder(cMsGraphSharepoint SP)
        {
            if (Team == null)
            {
                Team = await SP.RequestGroupInfoAsync(TeamID);
                if (Team == null)
                    return false;
            }
            // Set before the drive lookups, so it is true even when a later step returns false; it
            // stays false only when the team could not be fetched.
            RootFolderResolved = true;
            if (Team.Drive == null)
                if (!await Team.ResolveDrive(SP))
                    return false;
            if (Team.Drive.Root == null)
                if (!await Team.Drive.ResolveRoot(SP))
                    return false;

            cMsGraphResultChannelRoot ChannelRoot = await SP.RequestChannelRoot(this);
            if (ChannelRoot != null)
                if (!string.IsNullOrEmpty(ChannelRoot.DriveID))
                {
                    cMsGraphResultDrive ChannelDrive = null;
                    // When the channel root's drive ID matches the team drive, that drive is
                    // reused and no second drive request is made; a channel stored on a separate
                    // drive takes the else branch.
                    if (Team.Drive != null && Team.Drive.ID == ChannelRoot.DriveID)
                        ChannelDrive = Team.Drive;
                    else if (await ChannelRoot.ResolveDrive(SP))
                        ChannelDrive = ChannelRoot.Drive;
                    if (ChannelDrive != null)
                        RootFolder = await SP.RequestFileObjectInfo(ChannelDrive.ID, ChannelRoot.ID, ChannelDrive);
                }

            // Returns false when no channel root, drive ID or drive was found; RootFolder is not
            // cleared in those cases, so a value from an earlier call stays in place.
            return RootFolder != null;
        }

    }

    public class cMsGraphCollectionChannels : SortedList<string, cMsGraphResultChannel> // Key is DisplayName, Value is the channel
    {
        public cMsGraphCollectionChannels() : base()
        {
        }

        public cMsGraphCollectionChannels(int Capacity) : base(Capacity)
        {
        }

        /// <summary>
        /// A channel whose DisplayName is already present is dropped without notice, so the first
        /// one added wins.
        /// </summary>
        public void Add(cMsGraphResultChannel Channel)
        {
            if (!ContainsKey(Channel.DisplayName))
                base.Add(Channel.DisplayName, Channel);
        }
    }
}
