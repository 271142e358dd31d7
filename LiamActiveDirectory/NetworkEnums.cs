/*
 * Enumerations for Windows network resources, Win32 network error codes and share types, numbered
 * to match the corresponding Win32 networking constants so they can be passed to or compared with
 * native API values.
 */
using LORDALIX.LIAM;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Net.NetworkInformation;
using System.Security.Principal;

namespace LiamAD
{
    // enums

    public enum ResourceScope
    {
        /// <summary>
        /// Only Connected has an explicit value. The members after it count on: GlobalNetwork 2,
        /// Remembered 3, Recent 4, Context 5.
        /// </summary>
        Connected = 1,
        GlobalNetwork,
        Remembered,
        Recent,
        Context
    }

    public enum ResourceType
    {
        Any = 0,
        Disk = 1,
        Print = 2,
        Reserved = 8,
    }

    public enum ResourceDisplaytype
    {
        Generic = 0x0,
        Domain = 0x01,
        Server = 0x02,
        Share = 0x03,
        File = 0x04,
        Group = 0x05,
        Network = 0x06,
        Root = 0x07,
        Shareadmin = 0x08,
        Directory = 0x09,
        Tree = 0x0a,
        Ndscontainer = 0x0b
    }

    public enum NetError : uint
    {
        NERR_Success = 0,
        NERR_BASE = 2100,
        /// <summary>
        /// These resolve to 2116, 2118 and 2123.
        /// </summary>
        NERR_UnknownDevDir = (NERR_BASE + 16),
        NERR_DuplicateShare = (NERR_BASE + 18),
        NERR_BufTooSmall = (NERR_BASE + 23)
    }

    public enum SHARE_TYPE : uint
    {
        STYPE_DISKTREE = 0u,
        STYPE_PRINTQ = 1u,
        STYPE_DEVICE = 2u,
        STYPE_IPC = 3u,
        /// <summary>
        /// STYPE_SPECIAL is a high flag bit that is combined with one of the base types above, not
        /// a separate type of its own.
        /// </summary>
        STYPE_SPECIAL = 0x80000000
    }
}
