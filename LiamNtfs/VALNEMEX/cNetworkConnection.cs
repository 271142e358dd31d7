/*
 * Opens an authenticated connection to a remote share in the constructor and closes it in Dispose,
 * both through mpr.dll; networkName links the two calls.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace VALNEMEX
{
    /// <summary>
    /// Connects to a network share with the given credentials through mpr.dll for the lifetime of
    /// the object (a using block); disposing cancels the connection.
    /// </summary>
    public class cNetworkConnection : IDisposable
    {
        private readonly string networkName;

        public cNetworkConnection(string networkName, string userName, string password)
        {
            this.networkName = networkName;

            NetResource resource = new NetResource
            {
                Scope = ResourceScope.GlobalNetwork,
                ResourceType = ResourceType.Disk,
                DisplayType = ResourceDisplaytype.Share,
                RemoteName = networkName
            };

            // Password comes before user name, as in the native signature. Any nonzero result is a
            // Win32 error code and is thrown, so a using block never receives the object.
            int result = WNetAddConnection2(resource, password, userName, 0);
            if (result != 0)
                throw new Win32Exception(result, "Error connecting to remote share " + networkName);
        }

        public void Dispose()
        {
            // The result is ignored; force is true, so the connection closes even with files still
            // open on the share.
            WNetCancelConnection2(networkName, 0, true);
        }

        /// <summary>
        /// Sequential layout keeps the fields in the native NETRESOURCE order; LocalName stays
        /// null, so no drive letter is mapped.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private class NetResource
        {
            public ResourceScope Scope;
            public ResourceType ResourceType;
            public ResourceDisplaytype DisplayType;
            public int Usage;
            public string LocalName;
            public string RemoteName;
            public string Comment;
            public string Provider;
        }

        [DllImport("mpr.dll")]
        private static extern int WNetAddConnection2(NetResource netResource, string password, string username, int flags);

        [DllImport("mpr.dll")]
        private static extern int WNetCancelConnection2(string name, int flags, bool force);
    }
}
