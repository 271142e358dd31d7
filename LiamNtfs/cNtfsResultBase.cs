namespace LiamNtfs
{
    /// <summary>
    /// An entry found on the file share, known by its path.
    /// </summary>
    public class cNtfsResultBase
    {
        public string Path { get; set; }
    }

    /// <summary>
    /// A folder below the provider's RootPath: its level (1 for the folders directly under
    /// RootPath), its creation date and the folder it lies in (null on level 1).
    /// </summary>
    public class cNtfsResultFolder : cNtfsResultBase
    {
        public int Level { get; set; }
        public string CreatedDate { get; set; }
        public cNtfsResultBase Parent { get; set; }
    }
}
