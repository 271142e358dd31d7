using System.IO;

namespace VALNEMEX
{
    /// <summary>
    /// Share types as used by the Windows network share API. STYPE_SPECIAL is a flag bit that can
    /// be combined with a base type.
    /// </summary>
    public enum SHARE_TYPE : uint
    {
        /// <summary>
        /// Disk drive
        /// </summary>
        STYPE_DISKTREE = 0,

        /// <summary>
        /// Print queue
        /// </summary>
        STYPE_PRINTQ = 1,

        /// <summary>
        /// Communication device
        /// </summary>
        STYPE_DEVICE = 2,

        /// <summary>
        /// Interprocess communication (IPC)
        /// </summary>
        STYPE_IPC = 3,

        /// <summary>
        /// Special share types, such as hidden administrative shares like "C$" and "ADMIN$"
        /// </summary>
        STYPE_SPECIAL = 0x80000000
    }
    /// <summary>
    /// Network management result codes. The named errors are fixed offsets from NERR_BASE, for
    /// example NERR_DuplicateShare = 2100 + 18 = 2118.
    /// </summary>
    public enum NetError : uint
    {
        NERR_Success = 0,

        /// <summary>
        /// This is the general base value of network API error codes.
        /// All values that are a multiple of this value indicate API error code.
        /// </summary>
        NERR_BASE = 2100,

        /// <summary>
        /// The device or directory does not exist.
        /// </summary>
        NERR_UnknownDevDir = (NERR_BASE + 16),

        /// <summary>
        /// The share name is already in use on this server.
        /// </summary>
        NERR_DuplicateShare = (NERR_BASE + 18),

        /// <summary>
        /// The API return buffer is too small.
        /// </summary>
        NERR_BufTooSmall = (NERR_BASE + 23),
    }
    public enum ResourceDisplaytype
    {
        Generic,
        Domain,
        Server,
        Share,
        File,
        Group,
        Network,
        Root,
        Shareadmin,
        Directory,
        Tree,
        Ndscontainer
    };
    /// <summary>
    /// Starts at 1, so the values that follow are 2, 3, 4 and 5.
    /// </summary>
    public enum ResourceScope
    {
        Connected = 1,
        GlobalNetwork,
        Remembered,
        Recent,
        Context
    };

    /// <summary>
    /// Disk and Print are single bits. Any is 0.
    /// </summary>
    public enum ResourceType
    {
        Any,
        Disk = 0x00000001,
        Print = 0x00000002,
        Reserved = 0x00000008,
    }
}

namespace LiamNtfs
{

    /// <summary>
    /// Same values as the share types in VALNEMEX, declared a second time in this namespace.
    /// </summary>
    public enum SHARE_TYPE : uint
    {
        /// <summary>
        /// Disk drive
        /// </summary>
        STYPE_DISKTREE = 0,

        /// <summary>
        /// Print queue
        /// </summary>
        STYPE_PRINTQ = 1,

        /// <summary>
        /// Communication device
        /// </summary>
        STYPE_DEVICE = 2,

        /// <summary>
        /// Interprocess communication (IPC)
        /// </summary>
        STYPE_IPC = 3,

        /// <summary>
        /// Special share types, such as hidden administrative shares like "C$" and "ADMIN$"
        /// </summary>
        STYPE_SPECIAL = 0x80000000
    }
    /// <summary>
    /// Same codes as in VALNEMEX. For example, NERR_BufTooSmall = 2100 + 23 = 2123.
    /// </summary>
    public enum NetError : uint
    {
        NERR_Success = 0,

        /// <summary>
        /// This is the general base value of network API error codes.
        /// </summary>
        NERR_BASE = 2100,

        /// <summary>
        /// The device or directory does not exist.
        /// </summary>
        NERR_UnknownDevDir = (NERR_BASE + 16),

        /// <summary>
        /// The share name is already in use on this server.
        /// </summary>
        NERR_DuplicateShare = (NERR_BASE + 18),

        /// <summary>
        /// The API return buffer is too small.
        /// </summary>
        NERR_BufTooSmall = (NERR_BASE + 23),
    }
    public enum ResourceDisplaytype
    {
        Generic,
        Domain,
        Server,
        Share,
        File,
        Group,
        Network,
        Root,
        Shareadmin,
        Directory,
        Tree,
        Ndscontainer
    };
    public enum ResourceScope
    {
        Connected = 1,
        GlobalNetwork,
        Remembered,
        Recent,
        Context
    };

    public enum ResourceType
    {
        Any,
        Disk = 0x00000001,
        Print = 0x00000002,
        Reserved = 0x00000008,
    }
}
