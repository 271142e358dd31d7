/*
 * Plain data record for one folder, holding its names, identifiers, parent links, owner, write,
 * read and traverse values, and its level and type numbers. Every string starts empty and every
 * int starts at zero, so a fresh record has no null fields.
 */
namespace ZalmeNo
{
    public class IAM_Folder
    {
        public string Name = string.Empty;
        public string technicalName = string.Empty;
        public string UID = string.Empty;
        public string Parent = string.Empty;
        public string ParentUID = string.Empty;
        public string Owner = string.Empty;
        public string Write = string.Empty;
        public string Read = string.Empty;
        public string Traverse = string.Empty;
        public string CreatedDate = string.Empty;
        public int Level = 0;
        public int targetType = 0;
        public string configurationID = string.Empty;
        public string baseFolder = string.Empty;
    }
}
