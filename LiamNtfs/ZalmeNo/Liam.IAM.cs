using System.Xml.Serialization;

namespace ZalmeNo
{
    public enum IAM_TargetType
    {
        FileSystem = 0x01,
        Matrix42 = 0x02,
        Sharepoint = 0x03,
    }

    /// <summary>
    /// XmlEnum serializes each role as its number text instead of the member name.
    /// </summary>
    public enum SecurityGroupType
    {
        [XmlEnum(Name = "0")]
        Owner = 0,

        [XmlEnum(Name = "1")]
        Write = 1,

        [XmlEnum(Name = "2")]
        Read = 2,

        [XmlEnum(Name = "3")]
        Traverse = 3,
    }

    /// <summary>
    /// Directory groupType values as signed ints. The security-enabled bit 0x80000000 plus 2 marks
    /// a global group, and plus 4 a domain-local group.
    /// </summary>
    public enum GroupScopeValues
    {
        Global = -2147483646,   //0x80000002,
        Local  = -2147483644,   //0x80000004
    }

}

namespace PELRATOR
{
    /// <summary>
    /// These are FileSystemRights masks: FullControl for Owner, Modify for Write, and
    /// ReadAndExecute for Read.
    /// </summary>
    public enum AccessRights
    {
        Owner = 2032127,
        Write = 1245631,
        Read = 1179817,
    }

    public enum PermissionGroupStrategy
    {
        AGP = 0,
        AGDLP = 1,
    }

    /// <summary>
    /// Error ids of the analysis side, in the 30000 range of the create side: the same id where
    /// the meaning is the same (missing config id, credentials, base folder; connection, AD groups,
    /// folders).
    /// </summary>
    public enum ReturnValues
    {
        fehlerWhileFileSystemGET = 30000,
        keinConfigID = 30001,
        keineAnmeldeinformationen = 30002,
        keinStartDir = 30007,
        keinADGruppenWildcard = 30009,
        keinLDAPGruppenFilter = 30010,
        keinLDAPPath = 30011,
        fehlerADGroupsGET = 30100,
        fehlerVerzeichnisstrukturAnalysieren = 30200,
    }
}
