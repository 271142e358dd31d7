/*
 * Wraps a Graph drive result and its drive type, and fetches the drive's root folder through the
 * given Sharepoint object on request.
 */
using LORDALIX.Logging;
using System.Threading.Tasks;

namespace LORDALIX.MsGraph
{
    public class cMsGraphResultDrive : cMsGraphResultBase
    {
        public string DriveType { get; private set; } = null;

        public cMsGraphResultFileObject Root { get; private set; } = null;

        public cMsGraphResultDrive(cMsGraphResultBase Result) : base(Result) 
        {
            try { DriveType = Result.Result.driveType; } catch  {; }
        }

        public async Task<bool> ResolveRoot(cMsGraphSharepoint SP)
        {
            // Root is overwritten on every call, including with null when the request finds
            // nothing.
            Root = await SP.RequestDriveRoot(this);
            return Root != null;
        }
    }
}
