/*
 * Wraps a Graph group result, copying its description, security identifier, visibility and mail
 * fields. Its loaders fill Drive and Channels through a cMsGraphSharepoint instance, store
 * whatever the request returns, and report success as a non-null result. Member and owner lookups
 * return the request result directly, and they log method entry and exit. Any exception in those
 * lookups is logged as an error and turned into a null result. A separate collection maps group
 * display names to IDs.
 */
using LORDALIX.Logging;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;

namespace LORDALIX.MsGraph
{
    public class cMsGraphResultGroup : cMsGraphResultBase
    {
        public string Description { get; private set; } = null;
        public string SID { get; private set; } = null;
        public string Visibility { get; private set; } = null;

        public string MailEnabled { get; private set; } = null;
        public string MailAddress { get; private set; } = null;

        public cMsGraphResultDrive Drive { get; private set; } = null;
        public cMsGraphCollectionChannels Channels { get; private set; } = null;

        public cMsGraphResultGroup(cMsGraphResultBase Result) : base(Result)
        {
            try { Description = Result.Result.description; } catch {; }
            try { SID = Result.Result.securityIdentifier; } catch {; }
            try { Visibility = Result.Result.visibility; } catch {; }
            try { MailEnabled = Result.Result.mailEnabled; } catch {; }
            try { MailAddress = Result.Result.mail; } catch {; }
        }


        // MEMBERS

        public async Task<bool> AddMember()
        {
            await Task.Delay(0);

            return false;
        }

        // DRIVE AND FOLDERS

        public async Task<bool> ResolveDrive(cMsGraphSharepoint SP)
        {
            Drive = await SP.RequestGroupDrive(ID);
            return Drive != null;
        }

        // CHANNELS

        public async Task<bool> ResolveChannels(cMsGraphSharepoint SP, bool OnlyPrivate = false)
        {
            // OnlyPrivate is passed straight to the request, and the result replaces any channel
            // list loaded earlier, even when it is null.
            Channels = await SP.RequestTeamChannels(this, OnlyPrivate);
            return Channels != null;
        }

        // USERS

        public async Task<cMsGraphCollectionUsers> GetMembersAsync(cMsGraphSharepoint SP)
        {
            // The method is captured once so the begin and end log entries refer to the same
            // method object.
            MethodBase CM = MethodBase.GetCurrentMethod();
            cLogManager.LogMethodBegin(CM);
            try
            {
                // An exception thrown by the awaited request lands in the catch, so callers get
                // null instead of an exception; null can also come back from the request itself.
                return await SP.RequestGroupMembersAsync(ID, null);
            }
            catch (System.Exception E)
            {
                cLogManager.LogException(E, Logging.LogLevels.Error);
                return null;
            }
            finally
            {
                cLogManager.LogMethodEnd(CM);
            }
        }

        public async Task<cMsGraphCollectionUsers> GetOwnersAsync(cMsGraphSharepoint SP)
        {
            MethodBase CM = MethodBase.GetCurrentMethod();
            cLogManager.LogMethodBegin(CM);
            try
            {
                return await SP.RequestGroupOwnersAsync(ID, null);
            }
            catch (System.Exception E)
            {
                cLogManager.LogException(E, Logging.LogLevels.Error);
                return null;
            }
            finally
            {
                cLogManager.LogMethodEnd(CM);
            }
        }
    }

    public class cMsGraphCollectionGroups : SortedList<string, string> // Key is DisplayName, Value is ID
    {
        public cMsGraphCollectionGroups() : base()
        {
        }

        public cMsGraphCollectionGroups(int Capacity) : base(Capacity)
        {
        }

        /// <summary>
        /// Groups with a null or empty name are skipped, and for a repeated name the first group's
        /// ID is kept; for two groups named Sales, the ID of whichever was added first stays.
        /// </summary>
        public void Add(cMsGraphResultGroup Group)
        {
            if (!string.IsNullOrEmpty(Group.DisplayName))
                if (!ContainsKey(Group.DisplayName))
                    base.Add(Group.DisplayName, Group.ID);
        }
    }
}
